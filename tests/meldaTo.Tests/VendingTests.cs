/*
 * Drives the vending flow against the test server's seeded machines, purses and articles. The
 * dashboard's status circle goes red, then yellow, then green as a reader connects. Sales are
 * charged at the article's mapped price, not the machine's. Credits, cancels and idle timeouts
 * change the balance and status as expected. Machine-number, permission and Bluetooth errors
 * answer with alerts. Training mode assigns, overwrites and creates articles, and the server
 * journals each step. Two helpers give the other tests a new user with a joined purse and the
 * permission prompts answered in order.
 */
using System;
using System.IO;
using System.Linq;
using meldaTo.Server;
using QRCoder;
using Xamarin.Forms;
using Xunit;

namespace meldaTo.Tests
{
    public class VendingTests
    {
        // A new user on the dashboard who joined a purse by its short token; the token's popups answered "No".
        private static void JoinedByToken(Phone phone, string token)
        {
            phone.NewUserOnDashboard();
            phone.Send("tap AddLocationLinkButton", "Enter token code", "type " + token);
            // Only some purses ask for a payment method, so the current screen is checked and "No"
            // is sent only when that alert is up.
            if (phone.Session.Screen.Contains("[alert] No payment method"))
            {
                phone.Send("No");
            }
        }

        // Taps Vending and allows Bluetooth and location.
        private static string TapVendingAndAllow(Phone phone) => phone.Send("tap Vending", "Allow", "Ok", "Allow");

        [Fact]
        public void VendingConnectsByNumberOrQrSellsAtTheMappedPriceCreditsCancelsAndTimesOut()
        {
            using var phone = new Phone(withServer: true);
            // Red before any connection is the starting state the later red checks return to.
            Assert.Contains("VendingStatusCircle: red", phone.LoginToDashboard());
            TapVendingAndAllow(phone);
            phone.Send("Machine number");
            var screen = phone.Send("type 10000001");
            Assert.Contains("VendingStatusCircle: yellow", screen);
            Assert.Contains("VendingStatusLabel: \"Connected\"", screen);
            screen = phone.Send("wait connected since");
            Assert.Contains("VendingStatusCircle: green", screen);
            Assert.Contains("VendingConnectedWithLabel: \"Kaffee Foyer\"", screen);
            // The pattern accepts 00:00:00 to 00:00:09, so the connection must be less than ten
            // seconds old when checked.
            Assert.Matches("VendingConnectedSince: \"Ready, connected since 00:00:0\\d\"", screen);

            // selection 1 is Kaffee; the purse's group, sub group and list price it at 1.00 (the machine said 1.50)
            screen = phone.Send("vend 1 150", "wait Payment successful");
            Assert.Contains("TotalGrossLabel: \"1.00 EUR\"", screen);
            Assert.Contains("BalanceNewLabel: \"24.00 EUR\"", screen);
            // purse is the server's own object, so later balance reads see the changes the server
            // makes.
            var purse = phone.Server.Store.Data.Purses.Single(p => p.Id == 1);
            Assert.Equal(2400, purse.Balance);
            Assert.Contains(phone.Server.Store.Data.Transactions, t => t.PurseUUID == purse.Uuid && t.TotalGross == 100 && t.Text == "Kaffee (selection 1)");
            // Closing the payment result returns to the dashboard with the reader disconnected
            // (red), so every later sale has to connect again.
            screen = phone.Send("tap GridGestureRecognizer");
            Assert.Contains("AmountValueLabel: \"24.00 €\"", screen);
            Assert.Contains("VendingStatusCircle: red", screen);

            phone.Send("tap Vending", "Scan QR code", "type " + phone.QrImage("10000001"), "wait connected since");
            // A credit of 500 cents on 2400 gives 2900, shown as 29.00 EUR.
            screen = phone.Send("credit 500", "wait Credit received");
            Assert.Contains("BalanceNewLabel: \"29.00 EUR\"", screen);
            Assert.Equal(2900, purse.Balance);

            phone.Send("tap GridGestureRecognizer", "tap Vending", "Machine number", "type 10000001", "wait connected since");
            screen = phone.Send("tap VendingCancel");
            Assert.Contains("VendingNotConnectedLabel", screen);
            // After VendingCancel a vend command finds no connected reader and nothing is charged.
            Assert.Contains("no vending machine reader is connected", phone.Send("vend 1 150"));
            // a cancelled number prompt connects to no machine, not to the last one
            Assert.Contains("VendingStatusCircle: red", phone.Send("tap Vending", "Machine number", "Cancel"));

            // The idle timeout is changed on the server before connecting, so this connection gets
            // two seconds and then drops.
            phone.Server.Store.Data.VendingMachines[0].ConnectionIdleTimeout = 2;
            phone.Send("tap Vending", "Machine number", "type 10000001", "wait connected since");
            screen = phone.Send("wait Not connected to a vending machine");
            Assert.Contains("VendingStatusCircle: red", screen);
            // The timeout leaves the balance at 2900, so the drop charged nothing.
            Assert.Equal(2900, purse.Balance);
        }

        [Fact]
        public void VendingWrongMachineNumbersDeniedLocationAndBluetoothOffAnsweredByAlerts()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            phone.Send("tap Vending", "Allow", "Ok");
            // Denying the location permission stops the flow with an explanation instead of the
            // connect question.
            Assert.Contains("Without the location permission the app cannot connect", phone.Send("Deny"));
            // denied once: the rationale, then the question
            Assert.Contains("Connect to vending machine by", phone.Send("Ok", "tap Vending", "Ok", "Allow"));
            phone.Send("Machine number");
            // Four digits are too short; eight characters with a letter are invalid; eight digits
            // unknown to the server give Unknown machine. Only the known number reaches the
            // Bluetooth check.
            Assert.Contains("[alert] Machine number too short", phone.Send("type 1234"));
            phone.Send("Ok", "tap Vending", "Machine number");
            Assert.Contains("[alert] Invalid machine number", phone.Send("type 1234567x"));
            phone.Send("Ok", "tap Vending", "Machine number");
            Assert.Contains("[alert] Unknown machine", phone.Send("type 12345678"));
            phone.Send("Ok", "bluetooth off", "tap Vending", "Machine number");
            Assert.Contains("[alert] Bluetooth is off", phone.Send("type 10000001"));
            Assert.Contains("VendingStatusCircle: red", phone.Send("Ok", "bluetooth on"));
        }

        [Fact]
        public void TrainingModeAssignsOverwritesFiltersAndCreatesArticlesInTheJournal()
        {
            using var phone = new Phone(withServer: true);
            // Joining with this token makes the connection ask a question, and "Yes" leads to the
            // training screen.
            JoinedByToken(phone, "TRN789HJ");
            TapVendingAndAllow(phone);
            phone.Send("Machine number", "type 10000001");
            Assert.Contains("(TRAINING)", phone.Send("Yes", "wait connected since"));

            // Selection 7 has no mapping yet, so the vend opens the training page showing the
            // machine's own price of 1.50.
            var screen = phone.Send("vend 7 150", "wait VendingArticleTraining");
            Assert.Contains("label: \"1.50 €\"", screen);
            Assert.Contains("Artikelzuordnung speichern?", phone.Send("select ArticleListView 3"));
            phone.Send("Ja");
            var mappings = phone.Server.Store.Data.VendingMachineArticleMappings;
            Assert.Contains(mappings, m => m.VendingMachineId == 1 && m.Selection == 7 && m.VendingArticleId == 3);

            // The second vend of selection 7 shows the article just mapped, so choosing another
            // one asks to overwrite.
            Assert.Contains("label: \"Schokoriegel\"", phone.Send("vend 7 150", "wait VendingArticleTraining"));
            Assert.Contains("Artikelzuordnung überschreiben?", phone.Send("select ArticleListView 4"));
            phone.Send("Ja");
            Assert.Contains(mappings, m => m.VendingMachineId == 1 && m.Selection == 7 && m.VendingArticleId == 4);

            // the mapping is gone on the server: the overwrite fails with an alert
            phone.Send("vend 7 150", "wait VendingArticleTraining");
            // The mapping is removed under Store.Gate between opening the training page and
            // confirming, so the overwrite finds nothing and the server answers 404.
            lock (phone.Server.Store.Gate)
            {
                mappings.RemoveAll(m => m.VendingMachineId == 1 && m.Selection == 7);
            }
            phone.Send("select ArticleListView 3");
            Assert.Contains("404", phone.Send("Ja"));
            // The failed overwrite does not create the mapping again.
            Assert.DoesNotContain(mappings, m => m.VendingMachineId == 1 && m.Selection == 7);

            phone.Send("Ok", "vend 7 150", "wait VendingArticleTraining");
            Assert.Contains("ArticleListView: 1 items", phone.Send("type FilterTextbox Cappu"));
            phone.Send("tap AddArticleButton");
            // A name without the PLU:name form is rejected, and an existing PLU is refused as a
            // duplicate. Only "3001:Tee" creates an article.
            Assert.Contains("Da ist was Schief gelaufen!", phone.Send("type Tee"));
            phone.Send("Habe verstanden!", "tap AddArticleButton");
            Assert.Contains("Dieser Artikel existiert bereits: 1001 - Kaffee", phone.Send("type 1001:Doppelt"));
            phone.Send("Ok", "tap AddArticleButton");
            Assert.Contains("label: \"Tee\"", phone.Send("type 3001:Tee"));
            Assert.Contains(phone.Server.Store.Data.VendingArticles, a => a.Plu == "3001" && a.Name == "Tee");
            // the session has expired: the server refuses the new article and nothing is journaled for it
            var store = phone.Server.Store;
            // The tokens are copied before Clear so they can be restored. With none on the server,
            // the Milch request is refused, and the restore lets the later requests work again.
            var sessions = store.AccessTokens.ToList();
            lock (store.Gate)
            {
                store.AccessTokens.Clear();
            }
            phone.Send("tap AddArticleButton", "type 3002:Milch");
            lock (store.Gate)
            {
                sessions.ForEach(session => store.AccessTokens.Add(session.Key, session.Value));
            }

            phone.Send("tap CancelButton", "tap VendingCancel");
            // SpinUntil waits up to three seconds for ten journal records. Its result is not
            // checked, so a shortfall shows up in the Assert.Equal below.
            System.Threading.SpinWait.SpinUntil(() => phone.Server.Store.Records.Count(r => r.Kind == "Journal") == 10, 3000);
            var journal = phone.Server.Store.Records.Where(r => r.Kind == "Journal").Select(r => ((JournalEntry)r.Data).Title).ToList();
            // That makes ten entries: start, four sales (one per vend of selection 7), one assign,
            // two overwrites (the 404 one is journaled too), one create and finish. The refused
            // Milch adds none.
            Assert.Equal(new[] { "Training Start", "Training Product Sale", "Assign Article", "Training Product Sale", "Overwrite Assign Article",
                "Training Product Sale", "Overwrite Assign Article", "Training Product Sale", "Create Article", "Training Finish" }, journal);

            // after the training sales sent the card data again, a plain connection keeps its own idle time
            phone.Server.Store.Data.VendingMachines[0].ConnectionIdleTimeout = 6;
            phone.Send("tap Vending", "Machine number", "type 10000001", "No", "wait connected since");
            System.Threading.Thread.Sleep(3000);
            Assert.Contains("VendingStatusCircle: green", phone.Send("show"));
        }

        [Fact]
        public void AboutPageScanListsTheReadersInRange()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();
            Device.InvokeOnMainThreadAsync(() => Shell.Current.Navigation.PushAsync(new meldaTo.Views.AboutPage())).Wait();
            Assert.Contains("AboutPage", phone.Send("show"));
            var screen = phone.Send("tap BLEScanButton");
            Assert.Contains("BLE Scan Complete!", screen);
            // Two readers are in range, and the second scan must still count two, with no leftover
            // alert after its OK.
            Assert.Contains("FoundDeviceCount: 2", screen);
            Assert.Contains("EVIS-10000001", screen);
            Assert.Contains("EVIS-20000002", screen);
            // a second scan lists each reader once, in one alert
            Assert.Contains("FoundDeviceCount: 2", phone.Send("OK", "tap BLEScanButton"));
            Assert.DoesNotContain("[alert]", phone.Send("OK"));
        }

        [Fact]
        public void BlockedPurseCreditPurseWithoutPaymentAndAnOldServiceGetTheirAlertsBeforeConnecting()
        {
            // Each case gets its own phone, server version and joined purse. The using disposes
            // them when the helper returns. Output covers the whole session, so green must never
            // appear.
            string VendingAlert(string token, string version, params string[] commands)
            {
                using var phone = new Phone(withServer: true);
                phone.Server.Store.Data.ServiceVersion = version;
                JoinedByToken(phone, token);
                var screen = phone.Send(commands);
                Assert.DoesNotContain("VendingStatusCircle: green", phone.Session.Output);
                return screen;
            }
            // A blocked purse is refused at the first tap, before any permission prompt. With
            // 1.3.0 the flow gets past the permissions to the payment-method alert, while 1.2.9
            // gets Coming soon.
            Assert.Contains("[alert] Purse blocked", VendingAlert("BLK246KL", "2.0.0", "tap Vending"));
            Assert.Contains("[alert] No payment method", VendingAlert("KRD456FG", "1.3.0", "tap Vending", "Allow", "Ok", "Allow"));
            Assert.Contains("[alert] Coming soon", VendingAlert("ABC123DE", "1.2.9", "tap Vending"));
        }
    }
}
