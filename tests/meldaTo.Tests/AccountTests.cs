/*
 * Walks a user's account through registration, login, PIN, a second user and account deletion,
 * checking the server store and the phone's local database. Disposing the session and calling
 * Start again acts as an app restart. Each check after a restart shows what stayed on the device:
 * the PIN lock, the per-user record and the biometric setting.
 */
using System;
using System.Linq;
using Xunit;

namespace meldaTo.Tests
{
    public class AccountTests
    {
        [Fact]
        public void NewUserRegistersLogsInCreatesAPinAndUnlocksAfterARestart()
        {
            using var phone = new Phone(withServer: true);
            phone.Start();
            Assert.Contains("RegisterPage", phone.Send("tap Create new account"));
            phone.Send("type EmailEntry eva@example.com", "type FirstNameEntry Eva", "type LastNameEntry Muster",
                "type PasswordEntry secret12", "type ConfirmPasswordEntry secret12");
            Assert.Contains("The user has been created.", phone.Send("tap RegisterButton"));
            phone.Send("Ok");

            var screen = phone.LoginToDashboard("eva@example.com", "secret12");
            Assert.Contains("AddLocationLinkButton", screen);
            Assert.Contains(phone.Server.Store.Data.Users, u => u.Email == "eva@example.com");

            phone.Session.Dispose();
            Assert.Contains("UserPinCodePage", phone.Start());
            // Each wrong PIN raises an alert that must be dismissed with "OK" before the next try,
            // and two wrong entries still leave the right PIN accepted.
            foreach (var wrong in new[] { "9999", "8888" })
            {
                Assert.Contains("The PIN is wrong.", phone.EnterPin(wrong));
                phone.Send("OK");
            }
            screen = phone.EnterPin();
            Assert.Contains("DashboardPage", screen);
        }

        [Fact]
        public void ASecondUserOnThePhoneGetsTheirOwnRecordAndTheBiometricSettingKeepsItsUser()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            phone.Send("menu Logout");
            // The second user is written straight into the server store, so only the login, not
            // registration, goes through the app.
            phone.Server.Store.Data.Users.Add(new meldaTo.Server.User { Id = Guid.NewGuid(), UserName = "neu@example.com", Email = "neu@example.com", Password = "secret12" });
            phone.LoginOnScreenAndCreatePin("neu@example.com", "secret12");
            var screen = phone.Send("tap AcceptButton");
            Assert.Contains("AddLocationLinkButton", screen);
            // The first user's location is absent, which shows the dashboard is built from the new
            // user's own data.
            Assert.DoesNotContain("Kantine Nord", screen);

            phone.Session.Dispose();
            Assert.Contains("UserPinCodePage", phone.Start());
            Assert.Contains("AddLocationLinkButton", phone.EnterPin());

            // the second user deletes the account; the first comes back and switches the fingerprint on in Settings
            phone.Send("menu Settings", "tap DeleteUserAccountButton", "Yes", "Ok");
            phone.LoginOnScreenAndCreatePin();
            phone.Send("No", "menu Settings", "check Biometric");
            // One row in each table means the deleted second user left no local record, and the
            // biometric row points at the user who remains.
            var user = Assert.Single(phone.Database.GetItemsAsync().Result);
            var biometric = Assert.Single(phone.Database.GetBioItemsAsync().Result);
            Assert.True(biometric.Biometric_Activated);
            Assert.Equal(user.Id, biometric.UserSettings_Id);
            // Toggling the same checkbox on the About page turns the setting off in that same row
            // instead of adding a second one.
            phone.Send("tap BackButton", "menu About", "check Biometric");
            biometric = Assert.Single(phone.Database.GetBioItemsAsync().Result);
            Assert.False(biometric.Biometric_Activated);
            Assert.Equal(user.Id, biometric.UserSettings_Id);
        }
    }
}
