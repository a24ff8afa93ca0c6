// Stand-in for Android's launcher: starts the activity marked [Activity(MainLauncher = true)] as the home screen would.
using System;
using System.Linq;
using System.Reflection;

namespace Android.App
{
    public static class Launcher
    {
        // Finds the MainLauncher activity in the app's Android assembly, creates it and calls OnCreate(null).
        // Call it on the console screen's main loop (ConsoleScreen.Run or ConsoleSession.Start).
        public static Activity StartMainActivity(Assembly androidAssembly)
        {
            Type type = androidAssembly.GetTypes()
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (type == null)
            {
                throw new InvalidOperationException("No [Activity(MainLauncher = true)] in " + androidAssembly.GetName().Name);
            }
            var activity = (Activity)Activator.CreateInstance(type);
            MethodInfo onCreate = type.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(Android.OS.Bundle) }, null);
            try
            {
                onCreate.Invoke(activity, new object[] { null });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return activity;
        }
    }
}
