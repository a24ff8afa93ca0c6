using System;
using System.IO;
using System.Linq;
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

        /// <summary>
        /// A new folder per phone ("N" is 32 hex digits without dashes), so no database or
        /// properties file carries over between tests.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "meldaTo-test-" + Guid.NewGuid().ToString("N"));
        public ConsoleSession Session { get; private set; }
        public meldaTo.Server.ServerHost Server { get; private set; }

        static Phone()
        {
            // Set once, before any phone starts, so every app and server in the run use the same
            // port.
            Environment.SetEnvironmentVariable("MELDATO_SERVER_URL", ServerUrl);
        }

        public Phone(bool withServer = false)
        {
            Directory.CreateDirectory(DataFolder);
            // Environment variables are process-wide, so only one phone can run at a time. That is
            // why parallel tests are disabled.
            Environment.SetEnvironmentVariable("MELDATO_DATA_DIR", DataFolder);
            if (withServer)
            {
                // Without a server nothing listens on ServerUrl, so the app's calls fail as they
                // would offline.
                Server = meldaTo.Server.ServerHost.Start(ServerUrl);
            }
        }

        // Starts the app, logs in (the seeded demo user unless named) and creates PIN 1234: returns the screen after its OK.
        public string LoginAndCreatePin(string email = "demo@meldato.example", string password = "Demo1234!")
        {
            Start();
            return LoginOnScreenAndCreatePin(email, password);
        }

        // On the login screen: logs in and creates PIN 1234: returns the screen after its OK.
        public string LoginOnScreenAndCreatePin(string email = "demo@meldato.example", string password = "Demo1234!")
        {
            Send($"type EmailEntry {email}", $"type PasswordEntry {password}", "tap LoginButton");
            EnterPin();
            return Send("tap Button_Ok");
        }

        // Taps the PIN's digits on the PIN screen: returns the screen after the last.
        public string EnterPin(string pin = "1234") => Send(pin.Select(digit => "tap Button_" + digit).ToArray());

        // Logs in, creates PIN 1234, declines the fingerprint and accepts the AGB: the dashboard is on the screen.
        public string LoginToDashboard(string email = "demo@meldato.example", string password = "Demo1234!")
        {
            LoginAndCreatePin(email, password);
            Send("No");
            var screen = Send("tap AcceptButton");
            Assert.Contains("DashboardPage", screen);
            return screen;
        }

        /// <summary>
        /// Each access opens a new AppDatabase on the phone's file.
        /// </summary>
        public AppDatabase Database => new AppDatabase(Path.Combine(DataFolder, "meldaTo.db3"));

        // A user that the server has and the phone has not seen, logged in on the dashboard.
        public meldaTo.Server.User NewUserOnDashboard()
        {
            // Added straight to the store's data, with no sign-up. The phone has never seen this
            // user.
            var user = new meldaTo.Server.User { Id = Guid.NewGuid(), UserName = "neu@example.com", Email = "neu@example.com", Password = "secret12" };
            Server.Store.Data.Users.Add(user);
            LoginToDashboard(user.Email, user.Password);
            return user;
        }

        // A PNG of the QR code, as the camera would see it.
        public string QrImage(string code)
        {
            // Always the same file: each call overwrites the previous image.
            var path = Path.Combine(DataFolder, "qr.png");
            using var generator = new QRCoder.QRCodeGenerator();
            File.WriteAllBytes(path, new QRCoder.PngByteQRCode(generator.CreateQrCode(code, QRCoder.QRCodeGenerator.ECCLevel.M)).GetGraphic(10));
            return path;
        }

        public string Start()
        {
            // Start fails the test at once if the launch crashed.
            Session = ConsoleSession.Start(() => Android.App.Launcher.StartMainActivity(typeof(meldaTo.Droid.MainActivity).Assembly));
            Assert.Null(Session.Crash);
            return Session.Screen;
        }

        public string Send(params string[] commands)
        {
            // Returns only the screen after the last command, or "" when none are given.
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
            // Port 0 lets the system pick a free port. Stopping the listener releases it for the
            // server.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The app's session is ended before the server it talks to.
            Session?.Dispose();
            Server?.Dispose();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
                // a file the app still writes; the temp folder keeps it
            }
        }
    }
}
