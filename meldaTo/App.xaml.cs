/*
 * The application object opens the local SQLite file through two connection wrappers and creates
 * the in-memory session objects. It then picks the first page from the stored user marked
 * LoggedIn. For a logged-in user, the PIN page sends the entered PIN back through MessagingCenter.
 * A matching PIN refreshes the token, loads the user details, saves the new refresh token and
 * switches to the shell. Static events let pages show alerts, and static helpers append to a
 * shared log file, log out, and reset everything after account deletion.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using bradalin.RESX;
using meldaTo.Classes;
using meldaTo.Classes.LocalDatabase;
using meldaTo.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace meldaTo
{
    public partial class App : Application
    {
        public static AppDatabase Database { get; private set; }
        public static UserCredentialsContext UserCredentialsContext { get; private set; }
        public static MemoryObjects MemoryObjects { get; private set; }
        /// <summary>
        /// Null when nobody is logged in and after PostDeleteUserAccount. EnterPincode and
        /// LogoutUser read it without a null check.
        /// </summary>
        public static UserSettings currentUser { get; set; }

        /// <summary>
        /// Raised with the exception text when the token refresh after a correct PIN fails.
        /// </summary>
        public static event EventHandler<fireAlertEventArgs> fireAlert;
        public static event EventHandler<fireAlertEventArgs> fireSuccess;
        public static event EventHandler updateLabels;
        public static event EventHandler goToDashboardRequest;

        public class fireAlertEventArgs : EventArgs
        {
            public string alertMessage { get; set; }
        }

        public static class TempStaticVariables
        {
            public static class DashboardPayload
            {
                public static bool AddLocation { get; set; }
            }
        }

        public App()
        {
            InitializeComponent();

            // Both wrappers open this same file, so user settings and stored credentials live in
            // one database.
            var databasePath = Path.Combine(FileSystem.AppDataDirectory, "meldaTo.db3");
            Database = new AppDatabase(databasePath);
            UserCredentialsContext = new UserCredentialsContext(databasePath);
            MemoryObjects = new MemoryObjects();

            ServicePointConfiguration.SetUp();

            // This blocks on the query; AppDatabase's constructor has already created the table.
            // Only the first row with LoggedIn set is used.
            currentUser = Database.GetItemsAsync().Result.FirstOrDefault(user => user.LoggedIn);
            if (currentUser != null && currentUser.LoggedIn)
            {
                // The subscription stays until a correct PIN and a successful refresh, so wrong
                // PINs and failed refreshes can be retried on the same page.
                MessagingCenter.Subscribe<UserPinCodePage, string>(this, "EnterPincode", EnterPincode);
                MainPage = new UserPinCodePage(UserPinCodePage.UserPinCodePageMode.ASK_FOR_PINCODE);
            }
            else
            {
                MainPage = new LoginPage();
            }
        }

        private async void EnterPincode(UserPinCodePage pinCodePage, string pin)
        {
            // The PIN is compared as plain text with the stored one. On a mismatch the page is
            // told and the subscription is kept.
            if (pin != currentUser.UnlockPin)
            {
                pinCodePage.wrongPinEntered();
                return;
            }

            try
            {
                await UserServiceClient.RefreshAccessToken(currentUser.RefreshToken);
                await UserServiceClient.GetUserDetails();
            }
            catch (Exception ex)
            {
                ConsoleLog("[APP]", $"Token refresh failed: {ex.Message}");
                // The page gets hourGlass:Close before the alert is raised; it stays shown and
                // subscribed.
                MessagingCenter.Send(pinCodePage, "hourGlass:Close");
                fireAlert?.Invoke(this, new fireAlertEventArgs { alertMessage = ex.Message });
                return;
            }

            MessagingCenter.Unsubscribe<UserPinCodePage, string>(this, "EnterPincode");
            // RequestToken replaced RefreshToken with the one from the token answer, and saving it
            // makes the next start refresh with that token.
            currentUser.RefreshToken = UserServiceClient.RefreshToken;
            currentUser.LastLogin = DateTime.Now;
            await Database.SaveItemAsync(currentUser);

            MainPage = new AppShell();
            // A route starting with // is absolute, so the shell's navigation stack is replaced.
            await Shell.Current.GoToAsync("//main");
        }

        public static void ConsoleLog(string text)
        {
            ConsoleLog(text, "");
        }

        public static void ConsoleLog(string tag, string text)
        {
            // Each line holds the time to the millisecond, the tag and the text, and ends with a
            // newline.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {tag} {text}{Environment.NewLine}";
            // Locking on typeof(App) serialises appends from different threads to the one log
            // file.
            lock (typeof(App))
            {
                File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "meldaTo.log"), line);
            }
        }

        public static string GetCurrentDeviceLocale()
        {
            var culture = CultureInfo.CurrentUICulture;
            // The invariant culture would give "iv", so it maps to "en". Any other culture gives
            // its two-letter code; de-AT, for example, gives "de".
            return culture.Equals(CultureInfo.InvariantCulture) ? "en" : culture.TwoLetterISOLanguageName;
        }

        public static async Task LogoutUser()
        {
            // The row is kept but loses LoggedIn and its token, so the next start shows LoginPage.
            // The new MemoryObjects drops the cached purse and service data.
            currentUser.LoggedIn = false;
            currentUser.RefreshToken = null;
            await Database.SaveItemAsync(currentUser);
            MemoryObjects = new MemoryObjects();
            Current.MainPage = new LoginPage();
        }

        public static async Task PostDeleteUserAccount()
        {
            // Every local settings row is deleted, then the credentials row keyed by the user's
            // email. currentUser must still be set here and is cleared only afterwards.
            await Database.DeleteAllAsync();
            await UserCredentialsContext.DeleteItemAsync(currentUser.UserService_Email);
            currentUser = null;
            MemoryObjects = new MemoryObjects();
            Current.MainPage = new LoginPage();
            fireSuccess?.Invoke(Current, new fireAlertEventArgs { alertMessage = AppResources.DeleteUserAccountSuccess });
        }
    }
}
