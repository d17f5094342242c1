/*
 * Shown when there is no link. One button restarts MainPage into this page with a "Press Connect."
 * hint, and the other asks the platform service to quit.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DisconnectedPage : Xamarin.Forms.ContentPage {
		public DisconnectedPage () => InitializeComponent();
		private void reconnectSGSButton_Clicked(object sender, EventArgs e) => ((MainPage)Parent).Restart(true, "Press Connect.");
		private void restartappButton_Clicked(object sender, EventArgs e) => DependencyService.Get<IPlatformInterface>().QuitApp();
	}
}
