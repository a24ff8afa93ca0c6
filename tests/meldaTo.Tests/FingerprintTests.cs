/*
 * Checks the fingerprint unlock across restarts on one data folder: after the fingerprint offer is
 * accepted, five starts in a row unlock by touch straight to the dashboard, the sixth start asks
 * only for the PIN with no fingerprint question, and the Settings page shows no Biometric box
 * while the phone reports no sensor.
 */
using Xunit;

namespace meldaTo.Tests
{
    public class FingerprintTests
    {
        [Fact]
        public void FingerprintUnlocksUntilBiometricMaxBeforePinThenThePinIsAsked()
        {
            using var phone = new Phone(withServer: true);
            var screen = phone.LoginAndCreatePin();
            Assert.Contains("Do you want to unlock meldaTo with your fingerprint?", screen);
            // "Yes" accepts the fingerprint offer and the AcceptButton tap then accepts the AGB,
            // in the order LoginToDashboard also uses.
            phone.Send("Yes", "tap AcceptButton");

            // The count of five is how many touch unlocks the test expects before the PIN is
            // demanded; a change to the app's limit must change this count and the sixth start
            // below.
            for (int i = 0; i < 5; i++)
            {
                // Disposing the session ends the running app while the data folder stays, so the
                // next Start is a fresh launch that reads the stored fingerprint choice.
                phone.Session.Dispose();
                Assert.Contains("[question] Unlock meldaTo", phone.Start());
                Assert.Contains("DashboardPage", phone.Send("touch"));
            }

            phone.Session.Dispose();
            screen = phone.Start();
            Assert.Contains("Enter your PIN to unlock", screen);
            Assert.DoesNotContain("[question]", screen);
            Assert.Contains("DashboardPage", phone.EnterPin());

            // a phone without a sensor: Settings offers no Biometric box
            screen = phone.Send("fingerprint off", "menu Settings");
            // The screen was captured before the sensor is turned back on, so the assertions below
            // check the sensorless Settings page.
            phone.Send("fingerprint on");
            Assert.Contains("SettingsPage", screen);
            Assert.DoesNotContain("checkbox Biometric", screen);
        }
    }
}
