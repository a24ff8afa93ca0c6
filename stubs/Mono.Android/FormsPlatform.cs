// Stand-in for the Xamarin.Forms Android platform: FormsAppCompatActivity and Forms.Init (Xamarin.Forms.Platform.Android).
using System;
using System.Reflection;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            InitPlugins();
        }

        // The plug-in stand-ins (assembly "Plugins") register their console commands and the QR decoder of the
        // console renderer here, as their platform parts would hook into the activity.
        private static void InitPlugins()
        {
            Assembly plugins;
            try
            {
                plugins = Assembly.Load("Plugins");
            }
            catch (System.IO.IOException)
            {
                return;
            }
            plugins.GetType("PluginsStartup")?.GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(null, null);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // Shows the app's MainPage on the console screen; the app starts (OnStart) once OnCreate has returned.
        protected void LoadApplication(Application application)
        {
            Xamarin.Forms.Application.Current = application ?? throw new ArgumentNullException(nameof(application));
            Device.BeginInvokeOnMainThread(application.SendStart);
        }
    }
}
