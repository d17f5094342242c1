/*
 * Diagnostics and preferences page that sends control packets and toggles flags on the shared USB
 * interface, and writes choices to Settings. LoadPrefs copies the stored settings back into the
 * controls. MainPage fills the curpacket labels with any packet sent more than five times, and the
 * ping button reads those labels.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OptionsPage : Xamarin.Forms.ContentPage {
		public OptionsPage () => InitializeComponent();

		private void rebootGalvobexButton_Clicked(object sender, EventArgs e) => MainPage.USBInterface.sendPacket(new Packet(PType.DO_REBOOT, 0.0f));
		private void erasecfgButton_Clicked(object sender, EventArgs e) {
			// The label reads "erased" as soon as the packet is queued, without waiting for any
			// reply.
			MainPage.USBInterface.sendPacket(new Packet(PType.DO_ERASE_CFG, 0.0f));
			VersionCheckLabel.Text = "erased";	
		}
		private void pingButton_Clicked(object sender, EventArgs e) {
			// A grey button turns pinging off. Otherwise pinging turns on only while curpacketId
			// still holds the single NUL character, meaning MainPage has reported no repeatedly
			// resent packet.
			if(pingButton.BackgroundColor == Color.FromHex("#C2C2C2")) 
				MainPage.USBInterface.isPinging = false;
			else {
				if(curpacketId.Text == "\x00")
					MainPage.USBInterface.isPinging = true;
				else
					((MainPage)Parent).ShowNotification("Lmao", "Only works when buffer empty!");
			}
		}
		private void testspeakButton_Clicked(object sender, EventArgs e) => 
			((MainPage)Parent).TeleSpeak("testing test");
		private void showpacketButton_Clicked(object sender, EventArgs e) {
			// The button's grey background is read as its on state, so that state sets
			// showrawpackets to off.
			if(showpacketButton.BackgroundColor == Color.FromHex("#C2C2C2")) 
				MainPage.USBInterface.showrawpackets = false;
			else
				MainPage.USBInterface.showrawpackets = true;
		}
		private void radiobenchCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e) {
			// Sends the start or stop bench packet with the checkbox value, and keeps isPinging
			// matching it.
			if(MainPage.USBInterface != null) {
				if(e.Value) {
					MainPage.USBInterface.sendPacket(new Packet(PType.DO_RADIO_BENCH_START, e.Value));
					MainPage.USBInterface.isPinging = true;
				} else {
					MainPage.USBInterface.sendPacket(new Packet(PType.DO_RADIO_BENCH_STOP, e.Value));
					MainPage.USBInterface.isPinging = false;
				}				
			} else
				((MainPage)Parent).ShowNotification("Sorry", "GS has not been initalized!");
		}
		private void entelemspeakCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e) => Settings.SetTeleSpeak(e.Value);
		/// <summary>
		/// Each of the four log levels maps to picker index 0–3. Any other value leaves the picker
		/// as it was.
		/// </summary>
		public void LoadPrefs() {
			localMuteSwitch.IsChecked = Settings.GetMuteStatus();
			entelemspeakCheckbox.IsChecked = Settings.GetTeleSpeak();
			radiobenchCheckbox.IsChecked = MainPage.USBInterface?.isPinging ?? false;
			switch(Settings.GetPacketLogLevel()) {
				case Settings.PacketLogSetting.LogOff:  defloglvlPicker.SelectedIndex = 0; break;
				case Settings.PacketLogSetting.LogCSV:  defloglvlPicker.SelectedIndex = 1; break;
				case Settings.PacketLogSetting.LogTXT:  defloglvlPicker.SelectedIndex = 2; break;
				case Settings.PacketLogSetting.LogCSVandTXT:  defloglvlPicker.SelectedIndex = 3; break;
			}
		}
		private void enimpunitsCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e) => Settings.SetEnImpUnits(e.Value);
		static string sendcfgButton_TextOld;
		/// <summary>
		/// Puts back the stored button text on the main thread, then asks the interface to sync
		/// settings with the FC.
		/// </summary>
		private void sendcfgButton_Clicked(object sender, EventArgs e) {
			Utils.RunOnMainThread(()=> sendcfgButton.Text = sendcfgButton_TextOld);
			MainPage.USBInterface.syncSettingsWithFC();
		}
	}
}
