// Stand-in for Xamarin.Essentials: MainThread, Browser, AppInfo, Platform, FileSystem, ColorExtensions.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Plugins")]

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => !Xamarin.Forms.Device.IsInvokeRequired;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            return InvokeOnMainThreadAsync<object>((Func<object>)(() =>
            {
                action();
                return null;
            }));
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            return InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            return OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }

        // Prints the address the phone's browser would open.
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Xamarin.Forms.ConsoleScreen.Print("Browser opens " + uri);
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static string PackageName => Android.App.Application.Context.PackageName;
    }

    public static class Platform
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            Android.App.Activity.Current = activity;
        }

        /// <summary>
        /// Empty: the console answers each request directly, so unlike Essentials there is no
        /// pending request for Android's result to complete.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    public static class FileSystem
    {
        // the console screen's data folder: MELDATO_DATA_DIR, else ~/.meldaTo
        public static string AppDataDirectory => Xamarin.Forms.ConsoleScreen.DataFolder;
    }

    public static class ColorExtensions
    {
        public static Android.Graphics.Color ToPlatformColor(this System.Drawing.Color color)
        {
            return new Android.Graphics.Color(color.R, color.G, color.B, color.A);
        }
    }
}
