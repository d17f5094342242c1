/*
 * Creates the root navigation page around MainPage and keeps it in the static page field; the
 * lifecycle hooks do nothing.
 */
using Xamarin.Forms;

namespace SolneTec
{
    public partial class App : Application
    {
        public static Page page;

        public App()
        {
            InitializeComponent();
            MainPage = page = new NavigationPage(new MainPage());
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
