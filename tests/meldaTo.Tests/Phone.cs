using System;
using System.IO;
using meldaTo.Classes.LocalDatabase;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace meldaTo.Tests
{
    // A clean phone for each test: its own data folder, the app started through MainActivity as the
    // launcher starts it, driven by the console screen's commands.
    public sealed class Phone : IDisposable
    {
        // Every service address points at this loopback origin; nothing listens there unless a test hosts the server.
        public static readonly string ServerUrl = "http://127.0.0.1:" + FreePort();

        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "meldaTo-test-" + Guid.NewGuid().ToString("N"));
        public ConsoleSession Session { get; private set; }

        static Phone()
        {
            Environment.SetEnvironmentVariable("MELDATO_SERVER_URL", ServerUrl);
        }

        public Phone()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("MELDATO_DATA_DIR", DataFolder);
        }

        public AppDatabase Database => new AppDatabase(Path.Combine(DataFolder, "meldaTo.db3"));

        public string Start()
        {
            Session = ConsoleSession.Start(() => Android.App.Launcher.StartMainActivity(typeof(meldaTo.Droid.MainActivity).Assembly));
            Assert.Null(Session.Crash);
            return Session.Screen;
        }

        public string Send(params string[] commands)
        {
            string printed = "";
            foreach (var command in commands)
            {
                printed = Session.Send(command);
                Assert.Null(Session.Crash);
            }
            return printed;
        }

        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Session?.Dispose();
        }
    }
}
