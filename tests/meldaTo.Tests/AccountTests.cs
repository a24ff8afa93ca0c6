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
            foreach (var wrong in new[] { "9999", "8888" })
            {
                Assert.Contains("The PIN is wrong.", phone.EnterPin(wrong));
                phone.Send("OK");
            }
            screen = phone.EnterPin();
            Assert.Contains("DashboardPage", screen);
        }
    }
}
