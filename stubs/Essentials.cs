// Stand-in for Xamarin.Essentials on Android (the served package throws off a phone and lacks the
// Android members MainActivity calls): Platform, Permissions (asked through the activity, where
// the user grants them), Preferences (a file in the app's data folder), Geolocation (the phone's
// position from PHONE_LOCATION, "lat,lon"; none when unset), Clipboard and TextToSpeech (printed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using static Android.Manifest.Permission;
using Permission = Android.Content.PM.Permission;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }

    public static class Platform
    {
        /// <summary>
        /// Grants are kept only in this set, for the life of the process, so every run asks again;
        /// Android keeps runtime grants across app restarts.
        /// </summary>
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly Dictionary<int, TaskCompletionSource<PermissionStatus>> requests = new Dictionary<int, TaskCompletionSource<PermissionStatus>>();
        static Activity activity;
        static int nextRequestCode = 1;

        public static void Init(Activity activity, Bundle bundle) => Platform.activity = activity;

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            for (int i = 0; i < permissions.Length; i++)
            {
                if (grantResults[i] == Permission.Granted) granted.Add(permissions[i]);
            }
            if (requests.Remove(requestCode, out TaskCompletionSource<PermissionStatus> request)) request.SetResult(Status(permissions));
        }

        internal static PermissionStatus Status(string[] permissions) => permissions.All(p => granted.Contains(p) && Activity.Knows(p)) ? PermissionStatus.Granted : PermissionStatus.Denied;

        internal static Task<PermissionStatus> Request(string[] permissions)
        {
            if (Status(permissions) == PermissionStatus.Granted) return Task.FromResult(PermissionStatus.Granted);
            var request = new TaskCompletionSource<PermissionStatus>();
            requests[nextRequestCode] = request;
            activity.RequestPermissions(permissions, nextRequestCode++);
            return request.Task;
        }
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePlatformPermission, new()
            => Task.FromResult(Platform.Status(new TPermission().Names));

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new()
            => Platform.Request(new TPermission().Names);

        public class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            internal string[] Names => RequiredPermissions.Select(p => p.androidPermission).ToArray();
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new[] { (AccessCoarseLocation, true), (AccessFineLocation, true) };
        }
    }

    public static class Preferences
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SolneTec", "preferences");

        static Dictionary<string, string> Load()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        static void Save(string key, string value)
        {
            Dictionary<string, string> preferences = Load();
            preferences[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, preferences.Select(pair => pair.Key + "=" + pair.Value));
        }

        public static int Get(string key, int defaultValue) => Load().TryGetValue(key, out string value) ? int.Parse(value) : defaultValue;

        public static bool Get(string key, bool defaultValue) => Load().TryGetValue(key, out string value) ? bool.Parse(value) : defaultValue;

        public static void Set(string key, int value) => Save(key, value.ToString());

        public static void Set(string key, bool value) => Save(key, value.ToString());
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public enum GeolocationAccuracy
    {
        Default,
        Low,
        Medium,
        High
    }

    public class GeolocationRequest
    {
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => PhoneLocation();

        /// <summary>
        /// The request's accuracy and timeout are ignored, and no location permission is checked.
        /// Xamarin.Essentials throws a PermissionException when that permission is missing.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => PhoneLocation();

        /// <summary>Answers later, as the phone's location service does.</summary>
        static async Task<Location> PhoneLocation()
        {
            await Task.Yield();
            string setting = Environment.GetEnvironmentVariable("PHONE_LOCATION");
            if (string.IsNullOrEmpty(setting)) return null;
            string[] parts = setting.Split(',');
            return new Location { Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture), Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture) };
        }
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            Console.WriteLine("CLIPBOARD: " + text);
            return Task.CompletedTask;
        }
    }

    public static class TextToSpeech
    {
        /// <summary>
        /// The text is printed and the task is already complete, with cancelToken ignored; on a
        /// phone, the task ends only when speaking ends.
        /// </summary>
        public static Task SpeakAsync(string text, CancellationToken cancelToken = default)
        {
            Console.WriteLine("SPEAK: " + text);
            return Task.CompletedTask;
        }
    }
}
