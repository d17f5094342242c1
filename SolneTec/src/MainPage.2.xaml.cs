using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;


namespace SolneTec {	
	public partial class MainPage : Xamarin.Forms.TabbedPage {
		public static IUSBInterface USBInterface { get; set; }
		public static IPlatformInterface PlatformInterface { private get; set; }

		public MainPage() => InitializeComponent();		
		public void Start() {
			On<Android>().SetBarItemColor((Color)Xamarin.Forms.Application.Current.Resources["BWBarUnselectedItemText"]);
			On<Android>().SetBarSelectedItemColor((Color)Xamarin.Forms.Application.Current.Resources["BWBarSelectedItemText"]);
			On<Android>().SetBarBackgroundColor((Color)Xamarin.Forms.Application.Current.Resources["BWBar"]);
			On<Android>().SetIsSwipePagingEnabled(true);
			Task.Run(()=> {
				Settings.Load();				
				AnimHndls();
				Utils.RunOnMainThread(()=> CBUIHeader.IsVisible = false);
				
				Utils.RunOnMainThread(()=> {		
					switch(Settings.HomePage) {
						case 0:	CurrentPage = PagesDict["Overview"]; break;
						case 1:	CurrentPage = PagesDict["Controls"]; break;
						case 2:	CurrentPage = PagesDict["Locate"]; break;
						default: break;
					}
				});
				USBInterface.connectionStatus = b=>Utils.RunOnMainThread(()=> 	
					GSConnected());
				USBInterface.galvobexVersionResponse = galvobexversmismatch;
				USBInterface.newPacketStatus = b=>Utils.RunOnMainThread(()=> NewPacketReceived(b));							
				#if DEBUG
					#if MANUALCONN
						Restart(true, "Connect manually");
					#else
						if(USBInterface.tryAutoConnect())
							ConnectGS();
						else
							Restart(true, "Connect manually");
					#endif
				#else
					if(USBInterface.tryAutoConnect())
						ConnectGS();
					else
						Restart(true, "Connect manually");
				#endif
			});
		}
		public void AnimHndls() {
		}
		public void Restart(bool showinfo, string info) {			
			Utils.RunOnMainThread(()=> {
				USBInterface.killComms();	 
				On<Android>().SetIsSwipePagingEnabled(false);
				On<Android>().SetToolbarPlacement(Xamarin.Forms.PlatformConfiguration.AndroidSpecific.ToolbarPlacement.Bottom);
				var toRemove = Children.Count - (showinfo ? 0 : 1);
				for(var i = 0; i < toRemove; i++) {
	    			Children.RemoveAt(0);
	    			(i + " removed.").ConsoleWriteLine();
				}
				
				CurrentPage = new DisconnectedPage();
				CurrentPage.SendAppearing();
				if(showinfo && info is string) {
					((Frame)((Grid)((DisconnectedPage)CurrentPage).Content).Children[0]).IsVisible = true;
					((DisconnectedPage)CurrentPage).infoLabel.Text = info;
				}
			});
		}
        public static void InitInterfaces(IUSBInterface usb, IPlatformInterface pf) {
            PlatformInterface = pf;
            USBInterface = usb;
        }
        public void ConnectGS() {
			Utils.RunOnMainThread(()=> {
				Children.Clear();
				SelectedTabColor = (Color)Xamarin.Forms.Application.Current.Resources["BWBarSelectedItemText"];
				foreach(var kvpair in PagesDict) {
					(kvpair.Key + " added.").ConsoleWriteLine();
					Children.Add(kvpair.Value);
				} 
				CurrentPage.SendAppearing();
			});
			Task.Run(()=> Settings.SyncSettings(false));
		}
		public void GSConnected() {							
			if(USBInterface.isConnected)
				Task.Run(() => USBInterface.startTasks());	
		}
		void galvobexversmismatch(string fwstr) {
			Device.BeginInvokeOnMainThread(() => {
				Restart(true, "Galvobex GS Firmware Version Mismatch. Needed: 0.3."+fwstr);
			});
		}
		bool needFTInter = true;
		Overview.CoverView ovs;
		public void NewPacketReceived(bool newdata) {
			LatestPacket = USBInterface.latestTelemetry;
			ovs?.TempText(LatestPacket.Temp, 1000);
			ovs?.PresText(LatestPacket.Pres, 1000);
			CBUIHeader.UpdateData();
			if(newdata) {
				if(Settings.HomePage == 2 && CurrentPage == PagesDict["Locate"])
					((LocatePage)CurrentPage).Update();
				var struc = (bool)(USBInterface.telemetryQueue.Peek()).Inc || LatestPacket.FlightMode == FlightModes.f0_dump;
				if(CurrentPage == PagesDict["Overview"])
					((OverviewPage)PagesDict["Overview"]).Update();
				if(LatestPacket.FlightMode is FlightModes fm) {
					if(fm == FlightModes.f0_dump) {
						if((((OverviewPage)PagesDict["Overview"]).SecondsSinceArm.IsVisible == true)) {
							needFTInter = true;
							((OverviewPage)PagesDict["Overview"]).RocketFlightStates[0].BackgroundColor =  Color.Lime;
							for(var i = 1; i < 8; i++)
								((OverviewPage)PagesDict["Overview"]).RocketFlightStates[i].BackgroundColor = Color.FromHex("#C2C2C2");
						}						
					} else if(!struc) {
						((OverviewPage)PagesDict["Overview"]).RocketFlightStates[(int)fm-1].BackgroundColor
							= ((OverviewPage)PagesDict["Overview"]).BackgroundColor;
						if(LatestPacket.FlightModeStatus == FlightModeStatus.FMS_RUNNING) { 
							((OverviewPage)PagesDict["Overview"]).ShowFlightPhase(fm);
							if(needFTInter) {
								FlightTimeInter();
								needFTInter = false;
							}
							ovs = ((OverviewPage)PagesDict["Overview"]).MinMaxPresLabel;
						} else if (LatestPacket.FlightModeStatus == FlightModeStatus.FMS_COMPLETED){ 
							if(LandingSpeakDone == false) {
								TeleSpeak("LandingWithMaxTempAndPres", 2f);
								LandingSpeakDone = true;
							}						
							if(ovs != null) {
								ovs.TempText(LatestPacket.TotMax, 4000);	
								ovs.PresText(LatestPacket.PotMax, 4000);
								ovs.PresLabel.BackgroundColor = Color.Red;
								ovs.TempLabel.BackgroundColor = Color.Red;
								ovs.ReverseColorw = ovs.ReverseColorh = -1;
							}
						}
					}
				}
			}		

			{var inum = 0;
			for(var q = 0; q < USBInterface.comqueue.Count; q++) {
				var qq = USBInterface.comqueue.Peek();
				if(qq.TimesSent > 5) {
					inum++;
					Device.BeginInvokeOnMainThread(()=> {
						((OptionsPage)PagesDict["Options"]).curpacketId.Text = qq.GetPacketId();
						((OptionsPage)PagesDict["Options"]).curpacketData.Text = qq.ToHexString();
						((OptionsPage)PagesDict["Options"]).curpacketTimesSent.Text = Convert.ToString(qq.TimesSent);
					});
					USBInterface.comqueue.Dequeue();
				} else					
					USBInterface.comqueue.Enqueue(USBInterface.comqueue.Dequeue());
				if(inum > 3)
					break;
			}}
		}		
        public void FlightTimeInter() {
			var num = TimeSpan.FromSeconds(LatestPacket.Advance);
			if(num.Days > 0)
				Task.Run(()=>TeleSpeak("ExtendedFlightTime", 
					$"Flight Time is Longer Than Expected. " +
					$"Cutoff not for {num.Days} days, " +
					$"{num.Hours} hours, " +
					$"and {num.Minutes} minutes"));
			else if(num.Hours > 0)
				Task.Run(()=>TeleSpeak("ExtendedFlightTime",
					$"Flight Time is Longer Than Expected. " +
					$"Cutoff not for {num.Hours} hours " +
					$"and {num.Minutes} minutes"));
			else if(num.Minutes > 0)
				Task.Run(()=>TeleSpeak("ExtendedFlightTimeMinute",
					$"Flight Time is Longer Than Expected. Cutoff not for {num.Minutes} minutes"));
		}
		public void ShowNotification(string title, string message) => 
			Utils.RunOnMainThread(()=>DisplayAlert(title, message, "ok"));		
	}
}
