/*
 * Draws a header bar: a black frame holding a three-column grid (signal text, a status badge,
 * channel text) above a thin progress bar. UpdateData reads shared state from MainPage.m and its
 * _gsHandler to refresh the signal and channel text. On its first call it also starts a 500 ms
 * timer that drives UpdateUI, which shows, colors and relabels the badge. UpdateRxBar is called on
 * its own to resize and recolor the bar. All methods use the controls the constructor creates, so
 * it must run first.
 */
using System;
using Xamarin.Forms;

namespace SolneTec
{
    public class UIHeader : Frame
    {
        Label rssilabel;
        Label statuslabel;
        Label channellabel;
        BoxView rxBar;

        /// <summary>
        /// Counts UpdateUI runs. Zero means the timer has not started yet, and the value modulo 6
        /// picks which text the badge shows.
        /// </summary>
        int uiTicks = 0;

        // State names, indexed by (int)MainPage.m.status; the speaker says them too.
        public static string[] statusNames = new string[] { "IDLE DISARMED", "PYRO UNLOCKED", "COUNTDOWN", "WAIT LAUNCH", "ASCENT", "DESCENT", "TOUCHDOWN" };

        public void UpdateData()
        {
            channellabel.Text = "• <strong>" + MainPage.m._gsHandler.channelSTR + "</strong>";

            // A zero rxCount means nothing has been received yet. Otherwise the connected flag
            // picks between a white RSSI reading and a tomato-colored timeout notice.
            if (MainPage.m._gsHandler.rxCount == 0)
            {
                rssilabel.Text = "Awaiting...";
            }
            else
            {
                rssilabel.Text = MainPage.m.connected ? "<strong>RSSI</strong> " + MainPage.m._gsHandler.rssi.ToString() + "dBm" : "<strong>Timed out</strong>...";
                rssilabel.TextColor = MainPage.m.connected ? Color.White : Color.Tomato;
            }

            // Buffer Timer
            if (uiTicks == 0)
            {
                UpdateUI();
                // Only the first call (uiTicks still 0) starts the repeating timer, because UpdateUI
                // increments uiTicks on every tick; later calls must not add more timers. UpdateUI
                // returns true, so the timer keeps firing every 500 ms for the life of the app.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), UpdateUI);
            }
        }

        public void UpdateRxBar(long len, Color col)
        {
            // Scales len linearly so that 5000 fills the whole header width. For example, len 2500
            // at width 400 gives 200, and len 6000 gives 480, which the next line clamps to 400.
            double v = ((double)(len) / 5000) * this.Width;
            v = (v > this.Width) ? this.Width : v;

            rxBar.WidthRequest = v;
            rxBar.Color = col;
        }

        private bool UpdateUI()
        {
            // The badge frame starts hidden in the constructor and is shown once anything has been
            // received. Nothing here hides it again.
            if(MainPage.m._gsHandler.rxCount > 0)
            {
                ((Frame)statuslabel.Parent).IsVisible = true;
            }

            // This palette is indexed by (int)MainPage.m.status, as is the name array statusNames, so
            // both must keep one entry per state in the same order (seven states, 0 to 6).
            Color[] statuscols = new Color[] { Color.White, Color.Yellow, Color.Turquoise, Color.OrangeRed, Color.CornflowerBlue, Color.Fuchsia, Color.MediumSpringGreen };

            // On iOS the frame stays transparent and the state color goes to the bold text. On
            // other platforms the frame is filled with the state color and the text is black.
            if(Device.RuntimePlatform == Device.iOS)
            {
                ((Frame)statuslabel.Parent).BackgroundColor = Color.Transparent;
                statuslabel.TextColor = statuscols[(int)MainPage.m.status];
                statuslabel.FontFamily = "InterBold";
            }
            else
            {
                ((Frame)statuslabel.Parent).BackgroundColor = statuscols[(int)MainPage.m.status];
                statuslabel.TextColor = Color.Black;
            }

            // Ticks repeat in a cycle of six. Ticks 0 and 1 show the uid for one second, and ticks
            // 2 to 5 show the state name for two seconds.
            if (uiTicks % 6 < 2)
            {
                statuslabel.Text = "Galvobex <strong>#" + MainPage.m._gsHandler.GetValue("uid") + "</strong>";
            }
            else
            {
                statuslabel.Text = "<strong>" + statusNames[(int)MainPage.m.status] + "</strong>";
            }
                
            uiTicks++;

            return true;
        }

        public UIHeader()
        {
            BackgroundColor = Color.Black;
            Padding = new Thickness(10);
            CornerRadius = 0;
            HasShadow = false;

            // Star widths 35:35:30 split the row proportionally between the signal, badge and
            // channel columns.
            Grid topUI = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions = new ColumnDefinitionCollection()
                {
                    new ColumnDefinition() { Width = new GridLength(35, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(35, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(30, GridUnitType.Star) }
                }
            };

            // Html text type makes the <strong> tags used in the label texts render as bold.
            rssilabel = new Label() { Text = "-", TextColor = Color.White, FontSize = (Device.RuntimePlatform == Device.iOS ? 15 : 18), HorizontalTextAlignment = TextAlignment.Start, VerticalOptions = LayoutOptions.Center, TextType = TextType.Html };
            statuslabel = new Label() { Text = "-", TextColor = (Device.RuntimePlatform == Device.iOS ? Color.White : Color.Black), FontSize = (Device.RuntimePlatform == Device.iOS ? 14 : 16), HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, TextType = TextType.Html };
            // UpdateUI casts statuslabel.Parent to Frame, which holds only while statuslabel stays
            // this frame's Content.
            Frame labelframe = new Frame
            {
                Content = statuslabel,
                Padding = 2,
                Margin = 0,
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = (Device.RuntimePlatform == Device.iOS ? Color.Transparent : Color.White),
                IsVisible = false
            };

            channellabel = new Label() { Text = "-", TextColor = Color.White, FontSize = (Device.RuntimePlatform == Device.iOS ? 15 : 18), HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center, TextType = TextType.Html };

            topUI.Children.Add(rssilabel, 0, 0);
            topUI.Children.Add(labelframe, 1, 0);
            topUI.Children.Add(channellabel, 2, 0);
            
            StackLayout hSL = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.Start,
                Margin = 0,
                Padding = 0,
                Children =
                {
                    topUI,
                }
            };

            // The negative left, right and bottom margins cancel the header's 10-unit padding, so
            // the bar spans from the frame's left edge and sits on its bottom edge.
            this.rxBar = new BoxView()
            {
                HeightRequest = 2,
                Color = Color.White,
                Margin = new Thickness(-10, 8, -10, -10),
                HorizontalOptions = LayoutOptions.Start
            };

            // The bar is added below the grid in the vertical stack, so it reads as an underline
            // of the header row.
            hSL.Children.Add(this.rxBar);

            Content = hSL;
        }
    }
}
