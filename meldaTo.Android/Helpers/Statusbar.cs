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
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                var window = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;
                window.SetStatusBarColor(color.ToPlatformColor());
            }
        }
    }
}
