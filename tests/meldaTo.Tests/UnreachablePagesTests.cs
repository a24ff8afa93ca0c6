/*
 * Opens the Locations, RfidCards and TransactionList pages directly on Shell after a dashboard
 * login, because no menu item or route leads to them. Each page must then show the seeded server
 * data. The same Locations instance is shown twice to prove it reloads the purse when shown again.
 */
using System.Linq;
using meldaTo.Views;
using meldaTo.Views.Popups;
using Xamarin.Forms;
using Xunit;

namespace meldaTo.Tests
{
    public class UnreachablePagesTests
    {
        // Locations, RfidCards and TransactionList have no menu item or route: opened on the main loop as their code expects.
        [Fact]
        public void LocationsRfidCardsAndTransactionListShowTheServersData()
        {
            using var phone = new Phone(withServer: true);
            phone.LoginToDashboard();

            // One instance is kept so the second push shows the same page object, not a new one
            // that would load data anyway.
            var locations = new Locations();
            Device.BeginInvokeOnMainThread(() => Shell.Current.Navigation.PushModalAsync(locations));
            var screen = phone.Send("show");
            Assert.Contains("Choose location", screen);
            Assert.Contains("\"Kantine Nord\"", screen);
            Assert.Contains("\"25.00 €\"", screen);
            // CancelButton closes the modal, and the screen returns to the dashboard that was
            // under it.
            Assert.Contains("DashboardPage", phone.Send("tap CancelButton"));
            // shown again, it lists the purse as it is now
            phone.Server.Store.Data.Purses.Single(p => p.Id == 1).Balance = 2000;
            Device.BeginInvokeOnMainThread(() => Shell.Current.Navigation.PushModalAsync(locations));
            Assert.Contains("\"20.00 €\"", phone.Send("show"));
            phone.Send("tap CancelButton");

            Device.BeginInvokeOnMainThread(() => Shell.Current.Navigation.PushModalAsync(new RfidCards()));
            screen = phone.Send("show");
            Assert.Contains("\"04A1B2C3D4E5F6\"", screen);
            Assert.Contains("\"Mitarbeiterausweis\"", screen);
            phone.Send("tap CancelButton");

            // TransactionList is pushed onto the navigation stack, not as a modal, so the screen
            // prints its page name.
            Device.BeginInvokeOnMainThread(() => Shell.Current.Navigation.PushAsync(new TransactionList()));
            screen = phone.Send("show");
            Assert.Contains("TransactionList", screen);
            Assert.Contains("\"Kasse 1\"", screen);
            Assert.Contains("\"5.00\"", screen);
            Assert.Contains("\"-30.00\"", screen);
        }
    }
}
