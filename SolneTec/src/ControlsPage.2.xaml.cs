/*
 * Shows the latest telemetry from the parent MainPage and turns button presses into command
 * packets on the shared USB interface. These commands cover arming, pausing, firing three pyro
 * channels, rule plans, the countdown and propulsion emulation. Arming, starting the countdown and
 * the emulation toggle each wait for a confirmation from MainPage.ShowAnnunciator. The arm button
 * is drawn from two sources: Update sets it from the telemetry Arm bit, and armButton_Clicked sets
 * it from the local isArmed flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ControlsPage : Xamarin.Forms.ContentPage {
		public ControlsPage () => InitializeComponent();

		/// <summary>
		/// Does nothing until the page is attached to a MainPage and a first packet has arrived.
		/// </summary>
		public void Update() {
			if(Parent is null)
				return;
			var pckt = ((MainPage)Parent).LatestPacket;
			if(pckt is null) { return; }

            armButton.BackgroundColor = pckt.Arm ? Xamarin.Forms.Color.Salmon : Xamarin.Forms.Color.LightGreen;            
			armButton.Text = pckt.Arm ? "ARMED" : "UNARMED";

			bboxButton.BackgroundColor = pckt.Error ? Xamarin.Forms.Color.Red : Xamarin.Forms.Color.WhiteSmoke;
			bboxButton.Text = pckt.Error ? "ERROR" : "OK";

            singleValLabelsSetter(new Dictionary<string, float> { 
                { "p1amps", pckt.P1Amps },
                { "p1volts", pckt.P1Volts },
                { "p2amps", pckt.P2Amps },
                { "p2volts", pckt.P2Volts },
                { "p3amps", pckt.P3Amps },
                { "p3volts", pckt.P3Volts },
                { "batterypercent", pckt.Batt }
			});

			setLabel(loopratelabel, () => ("LogRate " + (int)(pckt.UpdateRate)));
			setLabel(ruleruntimelabel, () => "Run time " + Utils.TimeToString(pckt.RunTime));
			setLabel(ruleruncyclenumlabel, () => "Run cycles completed " + pckt.RuleRunCycleNum);
			setLabel(plancnumlabel, () => "Plan " + pckt.CurrPlan);
			setLabel(emuPropNameLabel, () => "Prop Mode" + pckt.EmuPropName);
			{var tmpprop = pckt.EmuPropName;
			if(tmpprop == "EMPTY")
				rc_emupowButton.Text = "Cycle propulsion type";
			else 
				rc_emupowButton.Text = $"..Cancel prop \"{tmpprop}\" test.";}
			if(pckt.EmuPropName != "EMPTY") {
				emuPropBar.IsVisible = true;
				// The bar shows EmuPow against EmuPeakCurr, and the end label shows the peak in
				// amps. For example, a peak of 12 gives "12A".
				handleProg(emuPropBar, pckt.EmuPow, pckt.EmuPeakCurr);
				emuProgStart.Text = "0A";
				emuProgEnd.Text = pckt.EmuPeakCurr + "A";
			} else emuPropBar.IsVisible = false;
		}
		private void bboxButton_Clicked(object sender, EventArgs e) => MainPage.USBInterface.sendPacket(new Packet(PType.DO_SET_PAUSE, 0));
		/// <summary>
		/// Disarming is sent at once as 0.0 with no confirmation. Arming sends 1.0 and sets isArmed
		/// only after the annunciator confirmation succeeds.
		/// </summary>
		private void armButton_Clicked(object sender, EventArgs e) {
			if(MainPage.USBInterface.isArmed) {		
				MainPage.USBInterface.sendPacket(new Packet(PType.DO_FORCE_ARM, 0.0f));
				MainPage.USBInterface.isArmed = false;
				armButton.BackgroundColor = Xamarin.Forms.Color.LightGreen;
				armButton.Text = "UNARMED";			
			} else {
				Task.Run(() => {							
					((MainPage)Parent).ShowAnnunciator("confirm 2/6", ()=>{
						armButton.BackgroundColor = Xamarin.Forms.Color.Salmon;
						armButton.Text = "ARMED";					
						MainPage.USBInterface.sendPacket(new Packet(PType.DO_FORCE_ARM, 1.0f));
						MainPage.USBInterface.isArmed = true;
						((MainPage)Parent).TeleSpeak("SystemArmed");
					});	
				});
			}
		}
		private void FirePyro(int p, object sender) {
			var b = (Xamarin.Forms.Button)sender;
			// Only a button still in the neutral grey can fire. After firing it turns salmon, then
			// light green 5 s later, so later clicks stop here.
			if(b.BackgroundColor != Xamarin.Forms.Color.FromHex("#C2C2C2")) return;
			if(MainPage.USBInterface.isArmed) {
				// Pyro packet types are consecutive from DO_FIRE_P1, so pyro p = 1 gives DO_FIRE_P1.
				MainPage.USBInterface.sendPacket(new Packet(PType.DO_FIRE_P1+p-1, 0.0f));
				((MainPage)Parent).TeleSpeak("Firing");
				if(b.BackgroundColor == Xamarin.Forms.Color.Salmon) return;
				b.BackgroundColor = Xamarin.Forms.Color.Salmon;
				// The colour reset runs on a continuation, so it is marshalled back to the main
				// thread.
				Task.Delay(5000).ContinueWith(t => {
					Device.BeginInvokeOnMainThread(() => {
						b.BackgroundColor = Xamarin.Forms.Color.LightGreen;
					});					
				});
			} else ((MainPage)Parent).ShowAnnunciator("ARM SYSTEM BEFORE FIRING!", null);
		}
		private void fireP1(object sender, EventArgs e) => FirePyro(1, sender);
		private void fireP2(object sender, EventArgs e) => FirePyro(2, sender);
		private void fireP3(object sender, EventArgs e) => FirePyro(3, sender);

        /// <summary>
        /// The picker index is sent as the plan number, and option starts at 0. For example, index
        /// 2 sends plan 2 and speaks "Everything ready for rule plan 2".
        /// </summary>
        public void sendRuleCmd(object sender, EventArgs e) {
			var option = 0;
			Utils.RunOnMainThread(()=> {
				option = ruleCmdIdPicker.SelectedIndex;
			});
			MainPage.USBInterface.sendPacket(new Packet(PType.DO_RUN_RULE_PLAN, option));
			((MainPage)Parent).TeleSpeak("Everything ready for rule plan "+option);
		}
		/// <summary>
		/// The countdown always runs rule plan 1, and only after confirmation.
		/// </summary>
		public void rc_start (object sender, EventArgs e) { 
			((MainPage)Parent).ShowAnnunciator("Confirm 5/6 Starting countdown", ()=> {					
				MainPage.USBInterface.sendPacket(new Packet(PType.DO_RUN_RULE_PLAN, 1)); 
				((MainPage)Parent).TeleSpeak("Starting countdown and test procedure!"); 
			});
		}
		/// <summary>
		/// Stopping needs no confirmation, so one press sends DO_STOP_COUNTDOWN.
		/// </summary>
		public void rc_stop  (object sender, EventArgs e) {
				MainPage.USBInterface.sendPacket(new Packet(PType.DO_STOP_COUNTDOWN, 1));
				((MainPage)Parent).TeleSpeak("Countdown stopped!");
		}
		/// <summary>
		/// After confirmation, the latest telemetry decides the action. With "EMPTY", the user
		/// picks one of three propulsion names, which is sent as the packet payload, and Cancel
		/// sends nothing. Otherwise the running test is stopped with value 0.
		/// </summary>
		public void rc_emupow(object sender, EventArgs e) { 
			((MainPage)Parent).ShowAnnunciator("confirm 3/6", async ()=>{
				if(((MainPage)Parent).LatestPacket.EmuPropName == "EMPTY") {
					var whichprop = await ((MainPage)Parent).DisplayActionSheet("Select propeller!", 
                        "Cancel", null, "HP3100S_12v5s", "DJI_A2312-78w_11v1s_noload", "DJI_A2312-920kv_11v1s_noload");
					if(whichprop == "Cancel") return;
					MainPage.USBInterface.sendPacket(new Packet(PType.DO_START_EMU_POW, whichprop));
				} else MainPage.USBInterface.sendPacket(new Packet(PType.DO_STOP_EMU_POW, 0));
			});
		}
    }
}
