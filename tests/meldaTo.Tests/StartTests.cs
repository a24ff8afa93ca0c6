/*
 * Checks which screen a fresh launch shows, depending on what is already in the phone's data
 * folder. An empty folder opens the login page. A login with no server behind the service address
 * shows an authentication alert but still stores the last user name. UserSettings written into the
 * app database before the start decide between the PIN screen and the login page. A wrong PIN is
 * refused.
 */
using System;
using meldaTo.Classes.LocalDatabase;
using Xunit;

namespace meldaTo.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewPhoneOpensTheLoginScreen()
        {
            using var phone = new Phone();
            var screen = phone.Start();
            Assert.Contains("LoginPage", screen);
            Assert.Contains("EmailEntry", screen);
            Assert.Contains("LoginButton", screen);
        }

        [Fact]
        public void LoginWithoutServerShowsTheAuthenticationAlert()
        {
            // Without withServer nothing listens on the loopback service address, so the login
            // request can only fail.
            using var phone = new Phone();
            phone.Start();
            var screen = phone.Send("type EmailEntry anna@example.com", "type PasswordEntry secret1", "tap LoginButton");
            Assert.Contains("Authentication", screen);
            // properties.json is read straight from the data folder, so the name was persisted
            // even though the login failed.
            Assert.Contains("LastUsername", System.IO.File.ReadAllText(System.IO.Path.Combine(phone.DataFolder, "properties.json")));
        }

        [Fact]
        public void StoredLoggedInUserGetsThePinScreenAndAWrongPinIsRefused()
        {
            using var phone = new Phone();
            // The settings row is written with Wait before Start so the app finds a logged-in user
            // with PIN 1234 when it launches.
            phone.Database.SaveItemAsync(new UserSettings { UserService_UserId = Guid.NewGuid().ToString(), UnlockPin = "1234", LoggedIn = true }).Wait();
            var screen = phone.Start();
            Assert.Contains("UserPinCodePage", screen);
            Assert.Contains("Enter your PIN to unlock", screen);

            // 1235 differs from the stored 1234 only in its last digit, so all four digits are
            // compared.
            screen = phone.EnterPin("1235");
            Assert.Contains("The PIN is wrong.", screen);
        }

        [Fact]
        public void LoggedOutUserGetsTheLoginScreen()
        {
            using var phone = new Phone();
            phone.Database.SaveItemAsync(new UserSettings { UserService_UserId = Guid.NewGuid().ToString(), UnlockPin = "1234", LoggedIn = false }).Wait();
            Assert.Contains("LoginPage", phone.Start());
        }
    }
}
