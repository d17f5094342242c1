/*
 * Backs an options screen that forwards commands to the main page's _gsHandler and _speaker
 * through the static MainPage.m. Telemetry speech and imperial-unit settings persist through
 * Preferences and are restored by LoadPrefs, which needs MainPage.m and its _gsHandler to be set
 * already.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace SolneTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : ContentPage
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently built instance.
        /// </summary>
        public static OptionsPage m;
        public bool speakerEnabled = true;
        /// <summary>
        /// Displayed unchanged by the packet data button; starts empty.
        /// </summary>
        public string packetDataContent = "";
        /// <summary>
        /// Mirrors the checkbox only; unlike the other settings it is not saved, so a new instance
        /// starts false.
        /// </summary>
        public bool radioBenchmarking = false;

        public OptionsPage()
        {
            InitializeComponent();
            m = this;
        }

        private void rebootGalvobexButton_Clicked(object sender, EventArgs e)
        {
            MainPage.m._gsHandler.SendString("reset", null);
        }

        async void erasecfgButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // The command is sent only when the user taps YES; Cancel yields false.
            bool answer = await MainPage.m.DisplayAlert("Erasing config", "This will erase the entire config and calibration data, are you sure ?", "YES", "Cancel");
            if (answer)
            {
                MainPage.m._gsHandler.SendString("eraseconfig", null);
            }
        }

        private void pingButton_Clicked(object sender, EventArgs e)
        {
            MainPage.m._gsHandler.SendString("ping", (Button)sender);
        }

        private void testspeakButton_Clicked(object sender, EventArgs e)
        {
            var rnd = new Random();
            // Random.Next excludes the upper bound, so the spoken number runs from 1000 to 9998.
            MainPage.m._speaker.Speak("This is a SolneTec speaker test. Here is a random number: " + rnd.Next(1000, 9999), true);
        }

        private void showpacketButton_Clicked(object sender, EventArgs e)
        {
            MainPage.m.DisplayAlert("Packet data", packetDataContent, "OK");
        }

        private void radiobenchCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            radioBenchmarking = radiobenchCheckbox.IsChecked;
        }

        private void entelemspeakCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            speakerEnabled = entelemspeakCheckbox.IsChecked;
            Preferences.Set("enableTelemSpeak", speakerEnabled);
        }

        public void LoadPrefs()
        {
            speakerEnabled = Preferences.Get("enableTelemSpeak", true);
            // Setting IsChecked can raise the CheckedChanged handlers, which write the same value
            // back to Preferences.
            entelemspeakCheckbox.IsChecked = speakerEnabled;
            MainPage.m.useImperialUnits = Preferences.Get("useImpUnits", false);
            enimpunitsCheckbox.IsChecked = MainPage.m.useImperialUnits;
            channelSelection.ItemsSource = MainPage.m._gsHandler.internationalAlphabet;
        }

        private void enimpunitsCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            MainPage.m.useImperialUnits = enimpunitsCheckbox.IsChecked;
            Preferences.Set("useImpUnits", MainPage.m.useImperialUnits);
        }

        private void sendcfgButton_Clicked(object sender, EventArgs e)
        {
            // Appends the picker index, so the third channel gives "chnl2"; with nothing selected
            // the index is -1.
            MainPage.m._gsHandler.SendString("chnl" + channelSelection.SelectedIndex, (Button)sender);
        }
    }
}
