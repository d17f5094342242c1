/*
 * Defines the Android permission set that Xamarin.Essentials checks and requests for Bluetooth
 * use. The Bluetooth scan and connect permissions are added only on Android 12 or later. The
 * location and legacy Bluetooth permissions are added on every version, and each entry is flagged
 * as a runtime permission.
 */
using System.Collections.Generic;
using Android;
using Android.OS;
using static Android.Manifest.Permission;
using Xamarin.Essentials;

namespace SolneTec.Droid
{
    public class BLEPermission : Xamarin.Essentials.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var list = new List<(string androidPermission, bool isRuntime)>();
                // The scan and connect permissions came with Android 12 (S); older versions deny them.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                {
                    list.Add((BluetoothScan,true));
                    list.Add((BluetoothConnect,true));
                }
                list.Add((AccessFineLocation, true));
                list.Add((AccessCoarseLocation, true));
                list.Add((Bluetooth, true));
                list.Add((BluetoothAdmin, true));
                return list.ToArray();
            }
        }
    }
}
