using Xunit;

namespace meldaTo.Tests
{
    public class FingerprintTests
    {
        [Fact]
        public void FingerprintUnlocksUntilBiometricMaxBeforePinThenThePinIsAsked()
        {
            using var phone = new Phone(withServer: true);
            phone.Start();
            phone.Send("type EmailEntry demo@meldato.example", "type PasswordEntry Demo1234!", "tap LoginButton");
            var screen = phone.Send("tap Button_1", "tap Button_2", "tap Button_3", "tap Button_4", "tap Button_Ok");
            Assert.Contains("Do you want to unlock meldaTo with your fingerprint?", screen);
            phone.Send("Yes", "tap AcceptButton");

            for (int i = 0; i < 5; i++)
            {
                phone.Session.Dispose();
                Assert.Contains("[question] Unlock meldaTo", phone.Start());
                Assert.Contains("DashboardPage", phone.Send("touch"));
            }

            phone.Session.Dispose();
            screen = phone.Start();
            Assert.Contains("Enter your PIN to unlock", screen);
            Assert.DoesNotContain("[question]", screen);
            Assert.Contains("DashboardPage", phone.Send("tap Button_1", "tap Button_2", "tap Button_3", "tap Button_4"));

            // a phone without a sensor: Settings offers no Biometric box
            screen = phone.Send("fingerprint off", "menu Settings");
            phone.Send("fingerprint on");
            Assert.Contains("SettingsPage", screen);
            Assert.DoesNotContain("checkbox Biometric", screen);
        }
    }
}
