/*
 * Opens the Android system screen with this app's details, where the user can change its
 * permissions.
 */
using Android.Content;
using meldaTo.Helpers;
using Plugin.CurrentActivity;
using Xamarin.Essentials;

namespace meldaTo.Droid
{
    public class AppSettingsInterface : IAppSettingsHelper
    {
        public void OpenAppSettings()
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
            // NewTask is needed because the activity is started from the application context
            // rather than from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            var package = AppInfo.PackageName;
            var uri = Android.Net.Uri.FromParts("package", package, null);
            intent.SetData(uri);
            Android.App.Application.Context.StartActivity(intent);
        }
    }
}
