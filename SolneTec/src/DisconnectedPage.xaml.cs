/*
 * Page whose two button handlers delegate to MainPage.m: one calls ConnectGS and relabels its
 * button, the other calls Restart.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisconnectedPage : ContentPage
    {
        public DisconnectedPage()
        {
            InitializeComponent();
        }
        private void reconnectSGSButton_Clicked(System.Object sender, System.EventArgs e)
        {
            MainPage.m.ConnectGS();
            // The label is set after ConnectGS returns, and nothing on this page sets it back.
            reconnectSGSButton.Text = "Connecting...";
        }
        private void restartappButton_Clicked(System.Object sender, System.EventArgs e)
        {
            MainPage.m.Restart(false, "");
        }
    }
}
