/*
 * Shows live rocket telemetry and lets the user arm a flight or cancel a countdown. Update reads
 * string values from the handler on MainPage.m and converts their units. It sets the arm button
 * text, the max labels, battery, GPS and orientation, and stores target values. Animator then
 * eases the shown altitude, vertical speed and acceleration toward those targets by a fixed
 * fraction per call. Until Update has run, the targets are zero.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace SolneTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OverviewPage : ContentPage
    {
        /// <summary>
        /// Set by the constructor to the most recent instance, so code elsewhere can reach the page
        /// without holding a reference.
        /// </summary>
        public static OverviewPage m;

        private float targetAltValue;
        private float targetSpdValue;
        private float targetAccValue;
        private float animator_gyrogfxcurrentangle = 0; 
        private float animator_altValue = 0;
        private float animator_spdValue = 0;
        private float animator_accValue = 0;
        private float unitScaling = 1.0f;
        private string unitBaseTxt = "m";
        /// <summary>
        /// Fraction of the remaining gap closed per Animator call; from 0 toward 100 the shown
        /// value goes 20, 36, 48.8 and so on.
        /// </summary>
        private float animatorValueLerping = 0.2f;

        public OverviewPage()
        {
            InitializeComponent();
            m = this;
        }

        private async void btn_ROC(object sender, EventArgs e)
        {
            // flightEngaged reflects the status seen at the last Update. When not engaged, the
            // user confirms and "startf" is sent. When engaged and flightTime is below -2, "reset"
            // is sent. Otherwise the click does nothing.
            if(!MainPage.m.flightEngaged)
            {
                // STARTING FLIGHT MODE
                if (await MainPage.m.DisplayAlert("Go to flight mode", "By clicking yes, you agree that we are ABSOLUTELY NOT reponsible of any damage caused by a avionic failure\nAre you sure you want to continue ?", "LET'S GO!", "Cancel"))
                {
                    MainPage.m._gsHandler.SendString("startf", (Button)sender);
                }
            }
            else if (MainPage.m.flightTime < -2)
            {
                // CANCELLING COUNTDOWN 
                MainPage.m._gsHandler.SendString("reset", rocButton);
            }
        }

        public void Update()
        {
            // ....... status rocket  ........
            if (MainPage.m.status >= MainPage.FlightStatus.STATUS_ENGAGED_COUNTDOWN)
            {
                rocButton.Text = "ARMED...";
                // Written back from status on every Update, so btn_ROC picks its branch from the
                // latest status.
                MainPage.m.flightEngaged = true;
                if (MainPage.m.flightTime < -2.0f)
                {
                    rocButton.Text = "ABORT COUNTDOWN";
                }
            }
            else
            {
                rocButton.Text = "ARM FOR FLIGHT";
                MainPage.m.flightEngaged = false;
            }

            // Feet per metre: 100 m shows as 328 ft. Acceleration is not scaled because it is
            // shown in G.
            unitScaling = MainPage.m.useImperialUnits ? 3.28084f : 1.0f;
            unitBaseTxt = MainPage.m.useImperialUnits ? "ft" : "m";

            // .......... target values .........
            // altitude
            targetAltValue = float.Parse(MainPage.m._gsHandler.GetValue("altitude")) * unitScaling;
            // Within 3 units the value snaps to the target instead of easing; at target 101 and
            // shown 99 it jumps straight to 101.
            if (Math.Abs(this.targetAltValue - this.animator_altValue) < 3)
            {
                animator_altValue = targetAltValue;
            }
            // max altitude
            float maxAlt = MainPage.m.maxAltitude * unitScaling;
            // The max appears only once it exceeds the current value; while still climbing, the
            // two match and "..." is shown.
            this.altitudeMaxTxt.Text = "altitude from origin\nMAX: " + (maxAlt > this.targetAltValue ? maxAlt.ToString("0") : "...") + " " + unitBaseTxt;

            // speed vert
            targetSpdValue = float.Parse(MainPage.m._gsHandler.GetValue("speedVert")) * unitScaling;
            if (Math.Abs(this.targetSpdValue - this.animator_spdValue) < 3)
            {
                animator_spdValue = targetSpdValue;
            }
            // max speed vert
            
            float maxSpeed = MainPage.m.maxSpeed * unitScaling;
            this.vertspeedMaxTxt.Text = "vertical speed\nMAX: " + (maxSpeed > this.targetSpdValue ? maxSpeed.ToString("0") : "...") + " " + unitBaseTxt + "/s";

            // acceleration
            targetAccValue = float.Parse(MainPage.m._gsHandler.GetValue("accel")) / 9.81f;
            // A smaller snap threshold than altitude and speed, since values in G are small.
            if (Math.Abs(this.targetAccValue - this.animator_accValue) < 0.2)
            {
                animator_accValue = targetAccValue;
            }

            // max accel
            float maxAcc = MainPage.m.maxAccel / 9.81f;
            this.accelMaxTxt.Text = "global acceleration\nMAX: " + (maxAcc > this.targetAccValue ? maxAcc.ToString("0.0") : "...") + " G";

            // batt voltage
            this.battvoltTxt.Text = (float.Parse(MainPage.m._gsHandler.GetValue("battVoltage")) / 1000.0f).ToString("0.00") + "V";

            // gps status
            this.gpsStatusImg.Source = ImageSource.FromFile(MainPage.m.warn_gps ? "gpslogo.png" : "gpslogoOK.png");
            this.gpsStatusTxt.Text = MainPage.m.warn_gps ? "NO FIX" : "FIXED";

            // orientation state
            int angle = int.Parse(MainPage.m._gsHandler.GetValue("angle"));
            // The flight graphic is used only during ascent.
            this.angleGfx.Source = ImageSource.FromFile(MainPage.m.status == MainPage.FlightStatus.STATUS_ASCENT ? "gyrogfxFlight.png" : "gyrogfx.png");
            // Rotates to the absolute angle over 500 ms, not by an increment.
            this.angleGfx.RotateTo(angle, 500, Easing.SinIn);
            this.angleTxt.Text = angle.ToString();
            this.angleTxt.TextColor = MainPage.m.warn_orientunavlb ? Xamarin.Forms.Color.DarkRed : Xamarin.Forms.Color.White;

        }

        public void Animator()
        {
            // Exponential smoothing toward the target set by Update.
            animator_altValue = animator_altValue + (targetAltValue - animator_altValue) * animatorValueLerping;
            string animated_altTxt = "";
            // Above 10000 one decimal in thousands, above 1000 two decimals: 12345 gives "12.3
            // km", 2500 gives "2.50 km", 850 gives "850 m".
            if (animator_altValue > 10000)
            {
                animated_altTxt = (animator_altValue / 1000.0f).ToString("0.0") + " k" + unitBaseTxt;
            }
            else if (animator_altValue > 1000)
            {
                animated_altTxt = (animator_altValue / 1000.0f).ToString("0.00") + " k" + unitBaseTxt;
            }
            else
            {
                animated_altTxt = animator_altValue.ToString("0") + " " + unitBaseTxt;
            }

            altitudeTxt.Text = animated_altTxt;


            animator_spdValue = animator_spdValue + (targetSpdValue - animator_spdValue) * animatorValueLerping;
            vertspeedTxt.Text = animator_spdValue.ToString("0") + " " + unitBaseTxt + "/s";

            animator_accValue = animator_accValue + (targetAccValue - animator_accValue) * animatorValueLerping;
            accelTxt.Text = animator_accValue.ToString("0.0") + " G";
        }
    }
}
