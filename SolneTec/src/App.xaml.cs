using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SolneTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Created once, before the constructor body runs; every connection shows this same graph
        /// page instance.
        /// </summary>
        MainPage main = new MainPage();
        public App()
        {
            InitializeComponent();

            //Start up connection page
            MainPage = new ConnectionPage();
        }

        /// <summary>
        /// Repeated calls reassign the same page.
        /// </summary>
        public void GSConnected()
        {
            //Display graph page
            MainPage = main;
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
