/*
 * Android entry point: it starts Essentials, the current-activity plugin and Forms with this
 * activity, registers the two Android services that shared code resolves through
 * DependencyService, then loads the shared App. Permission answers go to Essentials first, so its
 * pending permission requests complete.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using meldaTo.Helpers;
using meldaTo.Services;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace meldaTo.Droid
{
    /// <summary>
    /// Because ConfigurationChanges is declared, rotation and screen-size changes reach this
    /// activity without recreating it, so the Forms app is not rebuilt.
    /// </summary>
    [Activity(Label = "meldaTo", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // These are registered before LoadApplication, so they can be resolved as soon as
            // shared code starts.
            DependencyService.Register<IAppSettingsHelper, AppSettingsInterface>();
            DependencyService.Register<IBluetoothPermission, AndroidBluetoothPermission>();

            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
