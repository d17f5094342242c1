using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LocatePage : Xamarin.Forms.ContentPage {
        /// <summary>
        /// Holds the newest pin. Update does nothing while this is null.
        /// </summary>
        Pin CurrPin = null;

        public LocatePage () => InitializeComponent();

        /// <summary>
        /// Places a pin from the saved settings coordinates, labelled with the saved sync date and
        /// short time.
        /// </summary>
        void initMap() {
			var coords = Settings.GetMapPinCoords();
			var tmpdate = Settings.GetMapPinTime();
			var msg = $"Last sync: {tmpdate.ToShortDateString()} {tmpdate.ToString("t")}";
			CurPosLocate.Pins.Add(CurrPin = new Pin() { Position = new Position(coords.Item1, coords.Item2), Label = "Last known location", 
				Address = msg});
		}
		
		void getLoc() {
			Position loc = new Position(0,0);
			Utils.RunOnMainThread(() => {
				loc = DependencyService.Get<IPlatformInterface>().GetCurLoc();
			});			
			// A position of exactly (0,0) counts as no fix, so no pin is added and the buttons
			// stay as they were.
			if(loc.Latitude == 0 && loc.Longitude == 0)
				return;			
			CurrPin = new Pin() { Position = loc, Label = "Last known location", 
				Address = $"Last sync: {DateTime.Now.ToShortDateString()} - {DateTime.Now.ToString("t")}"};
			// Adding the pin also shows the copy and show-me buttons, so copying is offered only
			// once a pin exists.
			Utils.RunOnMainThread(()=> {
				CurPosLocate.Pins.Add(CurrPin);
				copyCoordinatesButton.IsEnabled = true;
				copyCoordinatesButton.IsVisible = true;
				showmeButton.IsEnabled = true;
				showmeButton.IsVisible = true;
			});
		}
		public void Update() {
			Utils.RunOnMainThread(()=> {
				if(CurrPin == null) return;
				var tel = ((MainPage)Parent).LatestPacket;
				// need is 1 when GnssLat (degrees × 10^7) lies strictly between -1000 and 1000, no fix,
				// and 0 otherwise.
				var need = Convert.ToInt32(tel.GnssLat < 1000 && tel.GnssLat > -1000);
				showmeButton.IsEnabled = need == 0;
				showmeButton.IsVisible = need == 0;
				if(loclockstat.Text != tel.Log0)	loclockstat.Text = tel.Log0;
				needGPSLockButton.IsEnabled = need > 0;
				needGPSLockButton.IsVisible = need > 0;
				curLocGPSLat.IsVisible = need == 0;
				curLocGPSLon.IsVisible = need == 0;
				if(need > 0) {
					// The hint text changes with the parity of the current second, so repeated
					// updates alternate between the two wordings.
					if(DateTime.Now.Second%2 == 0)
						needGPSLockButton.Text = "Need GPS lock; Long-Press to ignore";
					else
						needGPSLockButton.Text = "Need GPS lock; Double-Tap to ignore";
					return;
				} else {
					// Taken before any move, so that unchanged coordinates just keep the map at
					// its current centre with a 0.05 degree span.
					var startloc = CurPosLocate.VisibleRegion.Center;				
					// The labels hold the raw integer telemetry, in degrees × 10^7, so a change
					// shows up as text that no longer matches. For example, 473977000 becomes
					// 47.3977 degrees for the map.
					if((Convert.ToInt32(curLocGPSLat.Text) != tel.GnssLat) ||
					   (Convert.ToInt32(curLocGPSLon.Text) != tel.GnssLon)) {
						curLocGPSLat.Text = Convert.ToString((int)tel.GnssLat);
						curLocGPSLon.Text = Convert.ToString((int)tel.GnssLon);
						var newLocation = new Position(
							tel.GnssLat/10_000_000.0, 
							tel.GnssLon/10_000_000.0);
						curLocGPSAlt.Text = Convert.ToString(tel.GnssAlt);
						CurPosLocate.MoveToRegion(new MapSpan(newLocation, 0.05, 0.05));
					} else
						CurPosLocate.MoveToRegion(new MapSpan(startloc, 0.05, 0.05));
				}
			});	
		}
		void showmeButton_Clicked(object sender, EventArgs e) => getLoc();

        void copyCoordinatesButton_Clicked(object sender, EventArgs e) {
			var pinCrds = CurPosLocate.Pins;
			// The last pin added, the latest known location, is the one copied.
			if(pinCrds.Count == 0) {
				((MainPage)Parent).ShowAnnunciator("No last known\ncoordinates\navailable.", null);
				return;
			}
			var pin = pinCrds[pinCrds.Count - 1];
			// Copied as "latitude, longitude" in decimal degrees, the same values shown in the
			// annunciator.
			DependencyService.Get<IPlatformInterface>().CopyClipboard(
				$"{pin.Position.Latitude}, {pin.Position.Longitude}");
			((MainPage)Parent).ShowAnnunciator("Coordinates\ncopied!\n"+
						$"{pin.Position.Latitude}\n{pin.Position.Longitude}", null);
		}
	}
}
