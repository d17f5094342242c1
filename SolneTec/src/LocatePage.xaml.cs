/*
 * Shows a tracked device's GPS reading from a ground-station handler and, once a fix arrives, a
 * satellite map with a pin at that spot. Update reads latitude, longitude and a packed state
 * value, refreshes the labels, and on the first locked reading builds the map. Later readings move
 * the pin and report the distance from the phone's own location, which getLoc fills in the
 * background. The buttons rebuild the map or copy the coordinates.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Xamarin.Forms.Maps;

namespace SolneTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocatePage : ContentPage
    {
        /// <summary>
        /// Set by the constructor to the most recently created page, so other code can reach it and
        /// call Update.
        /// </summary>
        public static LocatePage m;

        double gpsLatitude = 0;
        double gpsLongitude = 0;
        public bool gpsLocked = false;
        public int gpsSats = 0;

        Map map;
        Pin galvobexPin;

        double userLatitude;
        double userLongitude;

        public float distanceToRocket;

        /// <summary>
        /// Stays true until the first locked, non-zero reading builds the map; galvobexPin is null
        /// before then.
        /// </summary>
        private bool firstData = true;

        public LocatePage()
        {
            InitializeComponent();
            m = this;
        }

        /// <summary>
        /// Haversine great-circle distance: degrees become radians, d is the squared half-chord,
        /// and the central angle is scaled by the radius constant to give meters. Arguments go
        /// longitude before latitude.
        /// </summary>
        public double GetDistance(double longitude, double latitude, double otherLongitude, double otherLatitude)
        {
            double Phi1 = latitude * 0.017453292519943295;
            double Lambda1 = longitude * 0.017453292519943295;
            double Phi2 = otherLatitude * 0.017453292519943295;
            double DeltaLambda = otherLongitude * 0.017453292519943295 - Lambda1;

            double d = Math.Pow(Math.Sin((Phi2 - Phi1) / 2), 2) + Math.Cos(Phi1) * Math.Cos(Phi2) * Math.Pow(Math.Sin(DeltaLambda / 2), 2);
            return 6376500.0 * (2.0 * Math.Atan2(Math.Sqrt(d), Math.Sqrt(1.0 - d)));
        }

        private void initMap()
        {
            MapSpan aSpan = new MapSpan(new Position(gpsLatitude, gpsLongitude), 0.01, 0.01);
            map = new Map(aSpan);
            map.MapType = MapType.Satellite;
            map.IsShowingUser = true;

            galvobexPin = new Pin();
            galvobexPin.Label = "Galvobex";
            map.Pins.Add(galvobexPin);

            mapContainer.Content = map;
        }

        /// <summary>
        /// Prefers the cached last-known location and only asks for a fresh fix, waiting up to 30
        /// seconds, when none exists. Failures are swallowed, so the previous user coordinates stay
        /// in place.
        /// </summary>
        private async void getLoc()
        {
            try
            {
                Location location = await Geolocation.GetLastKnownLocationAsync();

                if (location == null)
                {
                    location = await Geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Medium,
                        Timeout = TimeSpan.FromSeconds(30)
                    });
                }

                if (location != null)
                {
                    userLatitude = location.Latitude;
                    userLongitude = location.Longitude;
                }
            }
            catch
            {
            }
        }

        public void Update()
        {
            // double.Parse throws on non-numeric text, so the handler must supply numbers here.
            gpsLatitude = double.Parse(MainPage.m._gsHandler.GetValue("gpsLat"));
            gpsLongitude = double.Parse(MainPage.m._gsHandler.GetValue("gpsLng"));
            int gpsState;
            // A failed parse leaves gpsState at 0, which reads as no fix and zero satellites.
            int.TryParse(MainPage.m._gsHandler.GetValue("gpsState"), out gpsState);
            if (gpsState == 0xFF)
            {
                gpsLocked = false;
                gpsSats = -1;
            }
            else
            {
                // Values of 0x10 and above mean a fix, with the satellite count in the remainder:
                // 0x13 gives locked with 3 sats, and 0x05 gives unlocked with 5.
                gpsLocked = gpsState >= 0x10;
                gpsSats = gpsLocked ? gpsState - 0x10 : gpsState;
            }

            gpsLatTxt.Text = "Latitude: " + gpsLatitude.ToString("0.000000");
            gpsLngTxt.Text = "Longitude: " + gpsLongitude.ToString("0.000000");
            gpsSatsTxt.Text = "Sats locked: " + gpsSats.ToString();
            gpsStatusTxt.Text = "GPS status: " + (gpsLocked ? "FIXED" : "NO FIX");

            // The labels update even without a fix, but the map waits for a locked, non-zero
            // latitude.
            if (!gpsLocked || gpsLatitude == 0)
            {
                return;
            }

            if (firstData)
            {
                initMap();
                firstData = false;
            }
            else
            {
                // Not awaited, so the distance below uses whatever location an earlier call
                // stored.
                getLoc();
                galvobexPin.Position = new Position(gpsLatitude, gpsLongitude);

                // userLongitude stays 0 until getLoc succeeds, so 0 means no phone location yet.
                if (userLongitude != 0)
                {
                    gpsDistTxt.Text = "Distance: " + GetDistance(gpsLongitude, gpsLatitude, userLongitude, userLatitude).ToString("0") + "m";
                }
                else
                {
                    gpsDistTxt.Text = "Distance: unavailable";
                }
            }
        }

		async void showmeButton_Clicked(object sender, EventArgs e)
		{
            // Location permission is requested first, and the map is rebuilt only after Update has
            // created it once.
            await MainPage.PlatformInterface.GetLocationAuth();
            if (firstData)
            {
                return;
            }
            initMap();
		}

        async void copyCoordinatesButton_Clicked(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(gpsLatitude.ToString("0.000000") + "; " + gpsLongitude.ToString("0.000000"));
            copyCoordinatesButton.Text = "Copied !";
            // The button label goes back to its normal text after three seconds.
            await System.Threading.Tasks.Task.Delay(3000);
            copyCoordinatesButton.Text = "Copy coords";
        }
    }
}
