/*
 * Drives the registration and password-reset forms through a simulated phone that talks to a live
 * test server, reading the screen as text after each command. Registration must answer each
 * refused input with its own alert and create no user, and reset must leave a request in the
 * server store.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace meldaTo.Tests
{
    public class AccountFormTests
    {
        [Fact]
        public void CreateAccountAnswersEmptyAndMismatchedPasswordsATakenEmailAndAnUnreachableService()
        {
            using var phone = new Phone(withServer: true);
            phone.Start();
            phone.Send("tap Create new account", "type EmailEntry demo@meldato.example");
            // Both password fields are empty, so two alerts follow one another: dismissing the
            // first with "Ok" brings up the second.
            Assert.Contains("The password cannot be empty.", phone.Send("tap RegisterButton"));
            Assert.Contains("You need to confirm your password.", phone.Send("Ok"));
            phone.Send("Ok", "type PasswordEntry secret12", "type ConfirmPasswordEntry secret13");
            Assert.Contains("Password and password confirmation are not equal.", phone.Send("tap RegisterButton"));
            phone.Send("Ok", "type PasswordEntry secret12", "type ConfirmPasswordEntry secret12");
            Assert.Contains("Email 'demo@meldato.example' is already taken.", phone.Send("tap RegisterButton"));
            // Only one user is in the store, so none of the refused attempts added an account.
            Assert.Single(phone.Server.Store.Data.Users);

            // the request and its retry both fail: an alert, and the form stays
            phone.Server.App.StopAsync().Wait();
            phone.Send("Ok", "type PasswordEntry secret12", "type ConfirmPasswordEntry secret12");
            var screen = phone.Send("tap RegisterButton");
            Assert.Contains("[alert]", screen);
            // Dismissing the alert leaves the register page in place, so the typed form is not
            // thrown away.
            Assert.Contains("RegisterPage", phone.Send("Ok"));
        }

        [Fact]
        public void ResetPasswordShowsTheMessageAndTheServerHasTheRequest()
        {
            using var phone = new Phone(withServer: true);
            phone.Start();
            phone.Send("tap Reset password", "type EmailEntry demo@meldato.example");
            Assert.Contains("a message to reset the password has been sent", phone.Send("tap ResetButton"));
            var requests = phone.Server.Store.ResetPasswordRequests;
            // The request may be stored after the message is on screen, so the check polls for up
            // to 5000 ms over a fresh snapshot of the collection each time.
            Assert.True(SpinWait.SpinUntil(() => requests.ToArray().Any(r => r.Email == "demo@meldato.example" && r.KnownUser), 5000));
        }
    }
}
