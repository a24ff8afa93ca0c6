// Stand-ins for Plugin.Fingerprint (asks on the console to touch or cancel), Plugin.Permissions, Plugin.CurrentActivity
// and Plugin.SimpleAudioPlayer (prints what it plays); PluginsStartup wires the stand-ins into the console screen.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

// Called by Xamarin.Forms.Forms.Init (Mono.Android stand-in) through reflection at each start of the app: registers
// the device commands and the console renderer's QR decoder; permissions answered in an earlier run are forgotten.
internal static class PluginsStartup
{
    internal static void Init()
    {
        Xamarin.Essentials.Permissions.Reset();
        Plugin.BLE.Radio.RegisterCommands();
        Plugin.BLE.EvisReader.Init();
        Plugin.Fingerprint.CrossFingerprint.RegisterCommands();
        ZXing.Mobile.QrImage.Install();
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        private static readonly ConsoleFingerprint current = new ConsoleFingerprint();

        public static IFingerprint Current => current;

        // `fingerprint off|on`: whether the phone has an enrolled fingerprint (default on).
        internal static void RegisterCommands()
        {
            Xamarin.Forms.ConsoleScreen.RegisterCommand("fingerprint", args =>
            {
                if (args.Length > 0)
                {
                    current.Enrolled = args[0].ToLowerInvariant() != "off";
                }
                Xamarin.Forms.ConsoleScreen.Print("Fingerprint is " + (current.Enrolled ? "on" : "off"));
                return Task.CompletedTask;
            });
        }
    }

    internal sealed class ConsoleFingerprint : IFingerprint
    {
        public bool Enrolled { get; set; } = true;

        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false)
        {
            // Answers only with the console setting and ignores allowAlternativeAuthentication;
            // Plugin.Fingerprint checks the sensor, enrolment and permission.
            return Task.FromResult(Enrolled);
        }

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig,
            CancellationToken cancellationToken = default)
        {
            if (!Enrolled)
            {
                return new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.NotAvailable, ErrorMessage = "No fingerprint" };
            }
            // The console prompt stands in for the system fingerprint dialog: "touch" succeeds and
            // any other answer counts as cancelled, so Failed and TooManyAttempts never occur
            // here.
            string answer = await Xamarin.Forms.ConsoleScreen.AskAsync(authRequestConfig.Title, authRequestConfig.Reason, "touch", "cancel");
            return answer == "touch"
                ? new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.Succeeded }
                : new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.Canceled, ErrorMessage = "Canceled" };
        }
    }
}

namespace Plugin.Fingerprint.Abstractions
{
    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);

        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }

        public string Reason { get; }
    }

    public enum FingerprintAuthenticationResultStatus
    {
        Unknown,
        Succeeded,
        FallbackRequested,
        Failed,
        Canceled,
        TooManyAttempts,
        UnknownError,
        NotAvailable,
        Denied
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;

        public FingerprintAuthenticationResultStatus Status { get; set; }

        public string ErrorMessage { get; set; }
    }
}

namespace Plugin.Fingerprint.Objects
{
    public enum FingerprintAvailability
    {
        Available,
        NoImplementation,
        NoApi,
        NoPermission,
        NoSensor,
        NoFingerprint,
        Unknown,
        Denied
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new PermissionsImplementation();
    }

    public interface IPermissions
    {
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Abstractions.Permission permission);
    }

    public class PermissionsImplementation : IPermissions
    {
        // As Android's shouldShowRequestPermissionRationale: true after the user denied once in this run.
        // The app asks it of the location only.
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Abstractions.Permission permission)
        {
            return Task.FromResult(Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.LocationWhenInUse>());
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Camera,
        Location,
        LocationAlways,
        LocationWhenInUse
    }
}

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();
    }

    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }

        void Init(Android.App.Activity activity, Android.OS.Bundle bundle);
    }

    internal sealed class CurrentActivityImplementation : ICurrentActivity
    {
        public Android.App.Activity Activity
        {
            get => Android.App.Activity.Current;
            set => Android.App.Activity.Current = value;
        }

        public void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            Activity = activity;
        }
    }
}

namespace Plugin.SimpleAudioPlayer
{
    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new ConsoleAudioPlayer();
    }

    public interface ISimpleAudioPlayer : IDisposable
    {
        bool Load(string fileName);

        void Play();

        void Stop();
    }

    internal sealed class ConsoleAudioPlayer : ISimpleAudioPlayer
    {
        private string loaded;

        public bool Load(string fileName)
        {
            loaded = fileName;
            // Returns true for any non-empty name without opening a file; the plugin returns false
            // when the sound cannot be loaded.
            return !string.IsNullOrEmpty(fileName);
        }

        public void Play()
        {
            // Prints the loaded name in place of playing sound, and Stop below does nothing.
            if (loaded != null)
            {
                Xamarin.Forms.ConsoleScreen.Print("Sound: " + loaded);
            }
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}
