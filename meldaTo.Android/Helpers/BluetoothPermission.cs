/*
 * Lists the Android runtime permissions needed to scan for and connect to Bluetooth devices, so
 * Xamarin.Essentials' inherited logic can check and request them.
 */
using meldaTo.Services;
using System.Collections.Generic;
using Xamarin.Essentials;
using static Xamarin.Essentials.Permissions;

namespace meldaTo.Droid
{
    public class AndroidBluetoothPermission : BasePlatformPermission, IBluetoothPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var result = new List<(string androidPermission, bool isRuntime)>();
                result.Add((Android.Manifest.Permission.BluetoothConnect, true));
                result.Add((Android.Manifest.Permission.BluetoothScan, true));
                // Both entries are flagged as runtime, so each one is checked and requested while
                // the app runs.
                return result.ToArray();
            }
        }
    }
}
