/*
 * Shows the latest telemetry on the overview: accelerations, rates, climb, altitude, error code,
 * link statistics and, when allowed, the current coordinates. Unit conversion to imperial happens
 * here in Update, so btn_ROC speaks whatever the label already shows. Animator sways the eighth
 * flight-state element over each minute.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OverviewPage : Xamarin.Forms.ContentPage {
		public OverviewPage() => InitializeComponent();
		/// <summary>
		/// The label text is truncated to an integer. For example, "12.7" is spoken as "12 meters
		/// per second", or in feet per minute in imperial mode.
		/// </summary>
		private void btn_ROC(object sender, EventArgs e) => 
			((MainPage)Parent).TeleSpeak($"" +
	            $"{(int)Convert.ToDouble(ROCLabel.Text):d} {(Settings.GetEnImpUnits() ? "feet" : "meters")} " +
	            $"per {(Settings.GetEnImpUnits() ? "minute" : "second")}.");

        public void Update() {
			var tel = ((MainPage)Parent).LatestPacket;
			if(tel is null) return;
			// In imperial mode, ROC goes from m/s to ft/min (2 m/s gives about 393.7) and altitude
			// goes from m to ft. The errcode key uses ExitReason, so only that code's entry is set
			// to 1.
			singleValLabelsSetter(new Dictionary<string, float> { 
                { "xacc", tel.AccX },
                { "yacc", tel.AccY },
                { "zacc", tel.AccZ },
                { "xgyr", tel.GyroX },
                { "ygyr", tel.GyroY },
                { "zgyr", tel.GyroZ },                
                { "ROC", Settings.GetEnImpUnits() ? tel.Roc*3.2808399f*60.0f : tel.Roc },//to imperial, or not
                { "Alt", Settings.GetEnImpUnits() ? tel.Alt*3.2808399f : tel.Alt },
				{ "SecondsSinceArm", tel.AdvArmed },
				{ $"errcode{tel.ExitReason}", 1 },
				{ "ber",  MainPage.USBInterface.berCalc },
			});
			setLabel(loopratelabel, ()=> ("LogRate " + (int)(tel.UpdateRate)));
			setLabel(errflaglabel, ()=> Convert.ToString($"Buffer Count: {MainPage.USBInterface.comqueue.Count} + {MainPage.USBInterface.noResponseMsgCount} Errors: {MainPage.USBInterface.errors}"));
	
            // Visibility is written only when it changes.
            if(LocateCurCoordsFrameVisCond()) {
                if(CurCoordsFrame.IsVisible == false)
                    CurCoordsFrame.IsVisible = true;
                // GnssLat is in degrees × 10^7. For example, 473977000 shows as 47.397700.
                setLabel(curlocationlatitude, () => $"{(tel.GnssLat / 10000000.0):0.000000}    ");
                setLabel(curlocationlongitude, () => $"{(tel.GnssLon / 10000000.0):0.000000}    ");
            } else if(CurCoordsFrame.IsVisible == true)
                CurCoordsFrame.IsVisible = false;
		}
		/// <summary>
		/// Element 7 is offset with amplitude −2 in X and 2 in Y along a sine of the current
		/// second, one cycle per minute. At second 15 the sine is 1, giving X = −2 and Y = 2.
		/// </summary>
		public void Animator() {
			{var num = 0;
			for(; num < 8; num++) {
				var x = num;
				var y = num;
				if(num == 0) {x = 1; y = 2; }
				if(num == 1) {x = 1; y = 2;}
				if(num == 2) {x = 0; y= 2;}
				if(num == 3) {x = 0; y= -2;}
				if(num == 4) {x = 2; y=2;}
				if(num == 5) {x = -2; y=-2;}
				if(num == 6) {x = -2; y=2;}
				if(num == 7) { x =-2; y=2;	
					RocketFlightStates[(int)(num)].TranslationY = y*Math.Sin(DateTime.Now.Second*2*Math.PI/60);
					RocketFlightStates[(int)(num)].TranslationX = x*Math.Sin(DateTime.Now.Second*2*Math.PI/60);
				}}
			}
		}
	}
}
