// Stand-in for the Android half of Xamarin.Forms (Xamarin.Forms.Platform.Android): Forms.Init and
// FormsAppCompatActivity. Forms' main-thread work, timers and animation ticker run on the main
// Looper; the page on screen gets Appearing; alerts are printed and wait for the user's answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Both arguments are ignored in this stub, which only installs its platform services and
        /// the system-resources provider; Xamarin.Forms' own Init also keeps the activity as the
        /// Forms context and sets up the Android renderers.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            long delay = (long)interval.TotalMilliseconds;
            void Tick()
            {
                if (callback()) Looper.MainLooper.PostDelayed(Tick, delay);
            }
            Looper.MainLooper.PostDelayed(Tick, delay);
        }

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Every named size gives 14 in this stub, where Xamarin.Forms on Android returns a
        /// different size for each NamedSize.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public Color GetNamedColor(string name) => Color.Default;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        /// <summary>
        /// Hashing, streams, storage, opening a URI and quitting all throw in this stub; the
        /// Android platform services of Xamarin.Forms carry them out.
        /// </summary>
        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();
    }

    /// <summary>The animation ticker: a frame every 16 ms on the main Looper while animations run.</summary>
    class LooperTicker : Ticker
    {
        bool enabled;

        protected override void EnableTimer()
        {
            if (enabled) return;
            enabled = true;
            Looper.MainLooper.PostDelayed(Tick, 16);
        }

        protected override void DisableTimer() => enabled = false;

        void Tick()
        {
            if (!enabled) return;
            SendSignals();
            Looper.MainLooper.PostDelayed(Tick, 16);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>Alerts on screen, oldest first, waiting for the user's answer.</summary>
        public static readonly Queue<AlertArguments> Alerts = new Queue<AlertArguments>();

        Application application;
        Page shown;
        bool resumed;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Alerts.Clear();
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage) && resumed) Show();
            };
            MessagingCenter.Unsubscribe<Page, AlertArguments>(Alerts, Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(Alerts, Page.AlertSignalName, (page, alert) =>
            {
                Alerts.Enqueue(alert);
                Console.WriteLine("ALERT " + alert.Title + ": " + alert.Message + " [" + (alert.Accept != null ? alert.Accept + "|" : "") + alert.Cancel + "]");
            });
        }

        protected override void OnResume()
        {
            base.OnResume();
            resumed = true;
            Show();
        }

        void Show()
        {
            shown?.SendDisappearing();
            shown = application.MainPage;
            shown.IsPlatformEnabled = true;
            if (shown is MultiPage<Page> tabs)
            {
                foreach (Page tab in tabs.Children) tab.IsPlatformEnabled = true;
            }
            shown.SendAppearing();
        }
    }
}
