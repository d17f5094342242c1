/*
 * Lets the user pick a channel and a connection type, then starts a connection through the shared
 * MainPage instance. Each time the page appears it restarts MainPage services, fills the pickers
 * and restores the last choices from Preferences. Connecting saves those choices again. The Europe
 * band checkbox narrows the channel list to two entries, and the logs button adds a logs frame
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace SolneTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionPage : ContentPage
    {
        /// <summary>
        /// Holds the most recently constructed page so other code can reach it.
        /// </summary>
        public static ConnectionPage m;
        /// <summary>
        /// Field initializers run before the constructor, so MainPage.m must already exist when
        /// this page is created.
        /// </summary>
        private string warntext = "BUILD " + MainPage.m.BUILDN;
        public ConnectionPage()
        {
            InitializeComponent();
            m = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MainPage.m.Start(); //recover all services

            //show harware version on page
            versiontxt.Text = MainPage.m.FTversion_str ?? "";

            //start view variables set
            channelSelection.ItemsSource = MainPage.m._gsHandler.internationalAlphabet.ToList();
            connSelection.ItemsSource = new List<string>() { "Bluetooth", "USB" };
            //Preferences
            int lastChannelSelect = Preferences.Get("lastChannelSelect", 0);
            int lastConnSelect = Preferences.Get("lastConnSelect", 0);
            bool europebandSelect = Preferences.Get("europebandSelect",false);
            channelSelection.SelectedIndex = lastChannelSelect;
            connSelection.SelectedIndex = lastConnSelect;
            // Item sources are set before indices. Changing IsChecked here raises
            // europeband_CheckedChanged, which swaps the channel list and re-selects the channel.
            europeband.IsChecked = europebandSelect;
        }
        public void btn_ConnectGS(object sender, EventArgs args)
        {
            // The selections saved below are read back in OnAppearing and
            // europeband_CheckedChanged.
            MainPage.m.ConnectGS();
            //Preferences
            Preferences.Set("lastChannelSelect", channelSelection.SelectedIndex);
            Preferences.Set("lastConnSelect", connSelection.SelectedIndex);
            Preferences.Set("europebandSelect", europeband.IsChecked);
        }

        private void europeband_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (europeband.IsChecked)
            {
                //show only bravo and alpha 
                var eu_list = new List<string>() { "ALPHA", "BRAVO" };
                channelSelection.ItemsSource = eu_list;
                //recover last used channel
                int lastChannelSelect = Preferences.Get("lastChannelSelect", 0);
                // Clamps an index saved from the full list, e.g. 5 becomes 1 (BRAVO), while 0
                // stays ALPHA.
                if (lastChannelSelect > 1) lastChannelSelect = 1;
                channelSelection.SelectedIndex = lastChannelSelect;
            }
            else
            {
                channelSelection.ItemsSource = MainPage.m._gsHandler.internationalAlphabet.ToList();
                // Goes back to the first entry instead of restoring the saved index.
                channelSelection.SelectedIndex = 0;
            }
        }

        private void getlogsButton_Clicked(object sender, EventArgs e)
        {
            // Each call appends a new frame, so hiding the button stops a second one from being
            // added through it.
            centerStackLayout.Children.Add(MainPage.m._gsHandler.CreateLogsFrame());
            ((Button)sender).IsVisible = false;
        }
    }
}
