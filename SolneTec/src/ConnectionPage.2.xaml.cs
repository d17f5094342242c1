/*
 * Lets the user open or close the ground-station link through the shared MainPage.USBInterface,
 * store and send the InDomThirteen flag, and open the logs page. Connecting runs on a worker task,
 * and only a successful connect callback sets the button to Disconnect.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectionPage : Xamarin.Forms.ContentPage {
		public ConnectionPage () => InitializeComponent();
		protected override void OnAppearing() { base.OnAppearing(); updatePage(); }
		public void btn_ConnectGS(object sender, EventArgs args) {
			if(MainPage.USBInterface.isConnected) {
				MainPage.USBInterface.disconnect();
				connectButton.Text = "Connect";
			} else {
				// The connect call runs off the UI thread. Its callback then marshals the button
				// update to the main thread. On failure it uses ShowNotification, which does its
				// own main-thread dispatch.
				Task.Run(() => {
					MainPage.USBInterface.connect((x) => {
						if(x)
							Device.BeginInvokeOnMainThread(() => {
								connectButton.Text = "Disconnect";
							});
						else
							((MainPage)(Parent)).ShowNotification("Connection not possible", "The GroundStation is not connected, or it already in use.");
					});
				});
			}
		}
		private void europeband_CheckedChanged(object sender, CheckedChangedEventArgs e) {
			Settings.SetInDomThirteen(e.Value);
			// Convert.ToSingle makes the checkbox state 1.0 when checked and 0.0 when unchecked,
			// and that is sent as the packet value.
			MainPage.USBInterface.sendPacket(new Packet(PType.DO_SET_INDOMTHIRTEEN, Convert.ToSingle(e.Value)));
		}
		private void getlogsButton_Clicked(object sender, EventArgs e) =>
			Navigation.PushAsync(new LogsPage());
	}
}
