// Stand-in for the Xamarin.Forms Android platform: FormsAppCompatActivity and Forms.Init (Xamarin.Forms.Platform.Android).
using System;
using System.Reflection;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static global::Android.Content.Context Context { get; private set; }

        public static void SetFlags(params string[] flags)
        {
            foreach (string flag in flags)
            {
                Device.Flags.Add(flag);
            }
        }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            IsInitialized = true;
            InitPlugins();
        }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle, Assembly resourceAssembly)
        {
            Init(activity, bundle);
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
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        public Application Application { get; private set; }

        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        // Shows the app's MainPage on the console screen; the app starts (OnStart) once OnCreate has returned.
        protected void LoadApplication(Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
            Device.BeginInvokeOnMainThread(application.SendStart);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
