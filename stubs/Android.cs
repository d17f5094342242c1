// Stand-in for Mono.Android: the Android types and members that MainActivity, BLEPermission, the
// Resource designer files and the other stand-ins use, with the main Looper that runs the app's
// main thread. Android itself (the phone) can't run here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;
using Steady;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        R = 30,
        S = 31
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The phone's Android version: 12 (S), unless a test sets another.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.S;
        }
    }

    /// <summary>
    /// The main thread's loop: posted work runs in order, delayed work when it is due, one at a
    /// time. An exception that reaches it ends the loop, as it ends an Android app.
    /// </summary>
    public class Looper : SynchronizationContext
    {
        public static Looper MainLooper { get; private set; }

        readonly SortedSet<(long due, long seq, Action action)> queue = new SortedSet<(long, long, Action)>(
            Comparer<(long due, long seq, Action action)>.Create((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq)));
        readonly Stopwatch clock = Stopwatch.StartNew();
        long seq;
        bool quit;
        Thread thread;

        public Exception Crash { get; private set; }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>
        /// Each call makes a new MainLooper for the calling thread and sets it as that thread's
        /// SynchronizationContext, even on a second call; Android's Looper.prepare throws when the
        /// thread already has a looper, and only prepareMainLooper sets the main looper.
        /// </summary>
        public static void Prepare()
        {
            MainLooper = new Looper { thread = Thread.CurrentThread };
            SetSynchronizationContext(MainLooper);
        }

        public void Post(Action action) => PostDelayed(action, 0);

        public void PostDelayed(Action action, long delayMillis)
        {
            lock (queue)
            {
                queue.Add((clock.ElapsedMilliseconds + delayMillis, seq++, action));
                Monitor.Pulse(queue);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public void Quit()
        {
            lock (queue)
            {
                quit = true;
                Monitor.Pulse(queue);
            }
        }

        /// <summary>
        /// Loop always runs MainLooper's queue on whatever thread calls it, whereas Android's
        /// Looper.loop serves the calling thread's own looper and throws when that thread has none.
        /// </summary>
        public static void Loop()
        {
            Looper looper = MainLooper;
            while (true)
            {
                Action action;
                lock (looper.queue)
                {
                    while (true)
                    {
                        if (looper.quit) return;
                        if (looper.queue.Count == 0)
                        {
                            Monitor.Wait(looper.queue);
                            continue;
                        }
                        var first = looper.queue.Min;
                        long wait = first.due - looper.clock.ElapsedMilliseconds;
                        if (wait <= 0)
                        {
                            looper.queue.Remove(first);
                            action = first.action;
                            break;
                        }
                        Monitor.Wait(looper.queue, (int)wait);
                    }
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    looper.Crash = e;
                    Console.WriteLine("FATAL EXCEPTION: main\n" + e);
                    return;
                }
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>Library resource ids are final in this one-assembly app: nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public uint Argb;

        /// <summary>"#RRGGBB" (opaque) or "#AARRGGBB".</summary>
        public static Color ParseColor(string colorString)
        {
            // Only hex strings are read, and any length other than 7 is taken as "#AARRGGBB".
            // Android's parseColor also takes colour names and throws IllegalArgumentException for
            // an unknown colour or length; here a bad string gives a FormatException from Convert.
            uint argb = Convert.ToUInt32(colorString.Substring(1), 16);
            return new Color { Argb = colorString.Length == 7 ? argb | 0xFF000000 : argb };
        }
    }
}

namespace Android.Views
{
    public class Window
    {
        /// <summary>The screen stand-in draws no status bar.</summary>
        public void SetStatusBarColor(Android.Graphics.Color color)
        {
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string UsbService = "usb";

        readonly UsbManager usbManager = new UsbManager();

        /// <summary>
        /// Only the "usb" service exists, and it is the same UsbManager on every call; any other
        /// name gives null, where Android returns its other system services.
        /// </summary>
        public object GetSystemService(string name) => name == UsbService ? usbManager : null;
    }

    public class Intent
    {
        public Intent(string action)
        {
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        // What Android does to an activity: the lifecycle calls, and the permission dialog, where
        // the user grants what is asked.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public void PerformStart() => OnStart();

        public void PerformResume() => OnResume();

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Looper.MainLooper.Post(() =>
            {
                Console.WriteLine("PERMISSION granted: " + string.Join(", ", permissions.Where(Knows)));
                OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Knows(p) ? Permission.Granted : Permission.Denied).ToArray());
            });
        }

        /// <summary>Whether the phone's Android has the permission: before 12 (S) there is no Bluetooth scan or connect one.</summary>
        internal static bool Knows(string permission)
            => Build.VERSION.SdkInt >= BuildVersionCodes.S || (permission != Manifest.Permission.BluetoothScan && permission != Manifest.Permission.BluetoothConnect);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000
    }

    public class PendingIntent
    {
        /// <summary>
        /// Every argument is ignored and an empty PendingIntent comes back, so nothing is ever
        /// broadcast through it.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }
}

namespace Android.Hardware.Usb
{
    public class UsbDevice
    {
        public UsbDevice(string deviceName, int vendorId, int productId)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
        }

        public string DeviceName { get; }
        public int VendorId { get; }
        public int ProductId { get; }
    }

    /// <summary>The phone's USB host: the Steady ground station is attached per STEADY_GS.</summary>
    public class UsbManager
    {
        readonly HashSet<UsbDevice> permitted = new HashSet<UsbDevice>();

        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                var devices = new Dictionary<string, UsbDevice>();
                GroundStation gs = GroundStation.Current;
                if (gs.OffersUsb) devices[gs.UsbDevice.DeviceName] = gs.UsbDevice;
                return devices;
            }
        }

        /// <summary>
        /// Every device is granted on the next main-Looper turn, with no dialog, and nothing is
        /// sent to pi; Android asks the user and reports the answer through the given
        /// PendingIntent.
        /// </summary>
        public void RequestPermission(UsbDevice device, Android.App.PendingIntent pi)
        {
            Looper.MainLooper.Post(() =>
            {
                Console.WriteLine("PERMISSION granted: USB " + device.DeviceName);
                permitted.Add(device);
            });
        }

        public bool HasPermission(UsbDevice device) => permitted.Contains(device);
    }
}
