/*
 * Sets the current activity's status bar to a shared System.Drawing colour, converted to the
 * Android colour type.
 */
using Xamarin.Essentials;

namespace meldaTo.Droid
{
    public class Statusbar : IStatusBarPlatformSpecific
    {
        public Statusbar()
        {
        }
        public void SetStatusBarColor(System.Drawing.Color color)
        {
            // Older versions are skipped silently because window status bar colouring needs API
            // 21.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                var window = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;
                window.SetStatusBarColor(color.ToPlatformColor());
            }
        }
    }
}
