/*
 * Follows one user through the terms page. Declining keeps the page coming back after restarts.
 * Accepting records the acceptance on the server and opens the purse. Stopping the server then
 * gives the offline alert.
 */
using Xunit;

namespace meldaTo.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void DashboardShowsTheAgbUntilAcceptedThenThePurseAndWithoutServerTheOfflineAlert()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginAndCreatePin();
            Assert.Contains("AGBPage", phone.Send("No"));

            phone.Session.Dispose();
            phone.Start();
            Assert.Contains("AGBPage", phone.EnterPin());
            var screen = phone.Send("tap AcceptButton");
            Assert.Contains("LocationNameLabel: \"Kantine Nord\"", screen);
            Assert.Contains("AmountValueLabel: \"25.00 €\"", screen);
            Assert.Contains(phone.Server.Store.Data.AgbAcceptances, a => a.UserId == "9d000000-0000-4000-8000-000000000001" && a.Version == 3);

            phone.Session.Dispose();
            phone.Start();
            screen = phone.EnterPin();
            Assert.Contains("DashboardPage", screen);
            Assert.DoesNotContain("AGBPage", screen);

            // With the server stopped, reopening the dashboard cannot load its data, and the
            // offline message takes the place of the purse.
            phone.Server.App.StopAsync().Wait();
            screen = phone.Send("menu Dashboard");
            Assert.Contains("Offline", screen);
            Assert.Contains("The service cannot be reached.", screen);
        }
    }
}
