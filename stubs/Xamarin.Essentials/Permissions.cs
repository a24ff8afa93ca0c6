// Stand-in for Xamarin.Essentials.Permissions: asks on the console like Android's permission dialog.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }

    public static class Permissions
    {
        // What the user answered in this run, per Android permission; Android stops asking after two denials.
        private static readonly Dictionary<string, bool> granted = new Dictionary<string, bool>();
        private static readonly Dictionary<string, int> denials = new Dictionary<string, int>();

        // A new run of the app (Forms.Init): nothing granted yet.
        internal static void Reset()
        {
            granted.Clear();
            denials.Clear();
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().CheckStatusAsync();
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().RequestAsync();
        }

        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().ShouldShowRationale();
        }

        // Android's shouldShowRequestPermissionRationale: denied once, and not yet "don't ask again".
        private static bool WasDeniedOnce(IEnumerable<string> androidPermissions)
        {
            return androidPermissions.Any(p => denials.TryGetValue(p, out int n) && n == 1);
        }

        internal static bool IsGranted(string androidPermission)
        {
            return granted.TryGetValue(androidPermission, out bool g) && g;
        }

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();

            public abstract Task<PermissionStatus> RequestAsync();

            public abstract bool ShouldShowRationale();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            private string[] Runtime => RequiredPermissions.Where(p => p.isRuntime).Select(p => p.androidPermission).ToArray();

            public override Task<PermissionStatus> CheckStatusAsync()
            {
                return Task.FromResult(Runtime.All(IsGranted) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }

            /// <summary>
            /// Unlike Essentials, nothing checks that the permissions are declared in the manifest.
            /// All missing ones are asked in one console question, and that answer is stored for
            /// each, so denying the coarse and fine location pair counts one denial for both.
            /// </summary>
            public override async Task<PermissionStatus> RequestAsync()
            {
                string[] missing = Runtime.Where(p => !IsGranted(p)).ToArray();
                if (missing.Length == 0)
                {
                    return PermissionStatus.Granted;
                }
                if (missing.Any(p => denials.TryGetValue(p, out int n) && n >= 2))
                {
                    return PermissionStatus.Denied;
                }
                string answer = await Xamarin.Forms.ConsoleScreen.AskAsync("Permission", "Allow meldaTo to " + Describe(missing) + "?", "Allow", "Deny");
                bool allow = answer == "Allow";
                foreach (string p in missing)
                {
                    granted[p] = allow;
                    if (!allow)
                    {
                        denials[p] = denials.TryGetValue(p, out int n) ? n + 1 : 1;
                    }
                }
                return allow ? PermissionStatus.Granted : PermissionStatus.Denied;
            }

            public override bool ShouldShowRationale()
            {
                return WasDeniedOnce(Runtime);
            }

            private static string Describe(string[] permissions)
            {
                if (permissions.Any(p => p.Contains("LOCATION")))
                {
                    return "access this device's location";
                }
                if (permissions.Any(p => p.Contains("BLUETOOTH")))
                {
                    return "find, connect to and determine the relative position of nearby devices";
                }
                return string.Join(", ", permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1)));
            }
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new[]
            {
                (Android.Manifest.Permission.AccessCoarseLocation, true),
                (Android.Manifest.Permission.AccessFineLocation, true)
            };
        }
    }
}
