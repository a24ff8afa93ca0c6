// Stand-in for the phone's home screen: starts meldaTo's MainLauncher activity on the console screen.
using System.Reflection;

namespace Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Assembly app = Assembly.Load("meldaTo.Android");
            return Xamarin.Forms.ConsoleScreen.Run(() => Android.App.Launcher.StartMainActivity(app));
        }
    }
}
