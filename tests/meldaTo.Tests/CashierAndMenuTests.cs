/*
 * Checks the purse features against the test server, playing the point of sale and the payment
 * provider through direct HTTP posts while the phone reacts. Each test logs in the demo user,
 * whose purse starts at 25.00 €, and compares the screen with the purse in the server store. The
 * store keeps cents and the screen shows euros.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace meldaTo.Tests
{
    public class CashierAndMenuTests
    {
        /// <summary>
        /// Id of the demo user's purse on the server, used to read its store entry and to address
        /// the provider's calls.
        /// </summary>
        static readonly Guid DemoPurse = Guid.Parse("3c000000-0000-4000-8000-000000000001");

        // The other parties' calls: the cashier's point of sale and the payment provider.
        static void Post(string pathAndQuery)
        {
            using var client = new HttpClient();
            // Blocks on the post and fails the test on any non-success status, so a refused call
            // shows up here and not as a missing screen change.
            client.PostAsync(Phone.ServerUrl + pathAndQuery, null).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Pulls the quoted token out of a screen's QR line. With no such line the group is empty
        /// and an empty string comes back.
        /// </summary>
        static string PayToken(string screen) => Regex.Match(screen, "QrCodeImage: QR \"([^\"]+)\"").Groups[1].Value;

        [Fact]
        public void PayAtTheCashierWithTheQrCodesPayTokenAndABlockedPurseGetsItsAlert()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            var screen = phone.Send("tap CashierPayGestureRecognizer");
            Assert.Contains("BalanceLabel: \"25.00 €\"", screen);
            var first = PayToken(screen);
            var token = PayToken(phone.Send("tap RefreshQRButton"));
            Assert.NotEqual("", token);
            Assert.NotEqual(first, token);

            Post($"/pos/pay?payToken={token}&amount=350&storeName=Kantine%20Nord&terminalName=Kasse%202");
            screen = phone.Send("wait Kasse 2");
            Assert.Contains("BalanceOldLabel: \"25.00 EUR\"", screen);
            // Taking 350 cents off 25.00 leaves 21.50, matching the 2150 cents the store holds
            // below.
            Assert.Contains("BalanceNewLabel: \"21.50 EUR\"", screen);
            var output = phone.Session.Output;
            var beep = output.IndexOf("Sound: singleBeep.wav");
            // The beep has to appear in the output before the last payment-done marker, so the
            // sound comes before that page.
            Assert.True(beep >= 0 && beep < output.LastIndexOf("== PaymentDone =="));
            Assert.Equal(2150, phone.Server.Store.Purse(DemoPurse).Balance);

            var purse = phone.Server.Store.Purse(DemoPurse);
            (purse.Blocked, purse.BlockReason) = (true, "card lost");
            Assert.Contains("\"21.50 €\"", phone.Send("tap FrameGestureRecognizer"));
            screen = phone.Send("tap CashierPayGestureRecognizer");
            Assert.Contains("[alert] Purse blocked", screen);
            Assert.Contains("Your purse is blocked (card lost).", screen);
        }

        [Fact]
        public void PurseInfoPageShowsThePursesDetails()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            var screen = phone.Send("tap ExtendedPurseInfoImage");
            Assert.Contains("AdditionalCardInfo", screen);
            Assert.Contains(DemoPurse.ToString(), screen);
            Assert.Contains("UserGroupLabel: \"Mitarbeiter\"", screen);
            Assert.Contains("PricelistLabel: \"Standard\"", screen);
        }

        [Fact]
        public void MenuShowsTransactionsRfidCardsAboutAndFaq()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            var screen = phone.Send("menu Transactions");
            Assert.Contains("(200 OK)", screen);
            Assert.Contains("Kasse 1 Payment at Kantine Nord -5,00 €", screen);
            Assert.Contains("DashboardPage", phone.Send("tap BackButton"));
            Assert.Contains("04A1B2C3D4E5F6 Mitarbeiterausweis", phone.Send("menu RFID cards"));
            phone.Send("tap BackButton");

            screen = phone.Send("menu About");
            Assert.Contains("AppVersion: \"1.1.5\"", screen);
            Assert.Contains("checkbox Biometric", screen);
            Assert.Contains("Musterstraße 1, 12345 Musterstadt", phone.Send("tap Impressum"));
            phone.Send("tap BackButton");
            Assert.Contains("Browser opens https://www.company.example/kontakt/agb/", phone.Send("tap AGB"));
            Assert.Contains("Browser opens http://www.service-provider.example/pay/faq", phone.Send("menu F.A.Q"));
        }

        [Fact]
        public void MenuChargesThePurseAndRegistersAPaymentMethodThroughTheProvider()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            // a charge page that was cancelled no longer listens: the page opened next stays
            phone.Send("menu Charge purse", "tap CancelButton", "menu Settings");
            Post($"/payment/provider/complete-charge?purseUUID={DemoPurse}&amount=1000");
            // Gives the app a second to react to the completion. If the settings page is still
            // showing, the cancelled charge page did not take over.
            System.Threading.Thread.Sleep(1000);
            Assert.Contains("SettingsPage", phone.Send("show"));
            phone.Send("tap GridGestureRecognizer");

            Assert.Contains("Payment pending: not paid.", phone.Send("menu Charge purse"));
            Post($"/payment/provider/complete-charge?purseUUID={DemoPurse}&amount=1000");
            // Both completed charges count: 2500 + 1000 + 1000 cents gives 45.00 €, even though
            // the first one arrived while no charge page was listening.
            Assert.Contains("AmountValueLabel: \"45.00 €\"", phone.Send("wait 45.00 €"));

            Assert.Contains("registration pending: not registered", phone.Send("menu Register payment method"));
            // Loading is switched off at the location before registration completes, so the
            // recurring token is still stored but the next charge is refused.
            phone.Server.Store.Location(1).AllowLoading = false;
            Post($"/payment/provider/complete-registration?purseUUID={DemoPurse}");
            Assert.Contains("DashboardPage", phone.Send("wait DashboardPage"));
            Assert.NotNull(phone.Server.Store.Purse(DemoPurse).PaymentProviderRecurringToken);
            Assert.Contains("Charging the purse is not allowed at this location.", phone.Send("menu Charge purse"));
        }

        [Fact]
        public void MenuSettingsDeletesTheAccountAfterThePayout()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            Assert.Contains("checkbox Biometric", phone.Send("menu Settings"));
            phone.Send("tap DeleteUserAccountButton", "Yes");
            Assert.Contains("Your remaining balance will be paid out", phone.Session.Screen);
            var screen = phone.Send("OK");
            Assert.Contains("LoginPage", screen);
            Assert.Contains("Your user account has been deleted.", screen);
            // The deletion notice closes without a further alert, and after the payout the purse
            // balance is 0.
            Assert.DoesNotContain("[alert]", phone.Send("Ok"));
            Assert.DoesNotContain(phone.Server.Store.Data.Users, u => u.Email == "demo@meldato.example");
            Assert.Equal(0, phone.Server.Store.Purse(DemoPurse).Balance);
        }

        [Fact]
        public void MenuLogoutReturnsToTheLoginScreenAlsoAfterARestart()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            Assert.Contains("LoginPage", phone.Send("menu Logout"));
            phone.Session.Dispose();
            // A logout holds across a restart, so the app opens at the login page and not at the
            // PIN page.
            Assert.Contains("LoginPage", phone.Start());
        }
    }
}
