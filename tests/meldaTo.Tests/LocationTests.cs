/*
 * Adds a location to a new user's account through the Add Location link and checks the result in
 * the UI and in the server's store. One test scans a QR image into a purse whose location asks for
 * a payment method. Declining that request still leaves the purse joined, with a next clearing
 * date and a limit. The other test answers an invalid QR code, an invalid token, a token from
 * another operator and a refused token with alerts. It also checks that a successful join survives
 * a restart and that no refused token adds a second purse.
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
    public class LocationTests
    {
        [Fact]
        public void AddLocationByQrImageJoinsTheCreditPurseWhichAsksForAPaymentMethod()
        {
            using var phone = new Phone(withServer: true);
            var userId = phone.NewUserOnDashboard().Id.ToString();
            phone.Send("tap AddLocationLinkButton", "Scan QR code");
            // QrImage writes a PNG into the phone's data folder, and typing its path feeds that
            // image to the scanner as the camera would.
            var screen = phone.Send("type " + phone.QrImage("4711##WERK-SUED-K4R9"));
            Assert.Contains("Please register a payment method for your purse first.", screen);

            // Declining the payment-method question does not undo the join: the purse already
            // exists on the server with its location.
            screen = phone.Send("No");
            var purse = phone.Server.Store.Data.Purses.Single(p => p.UserId == Guid.Parse(userId));
            Assert.Equal(2, purse.LocationId);
            // Only the year and month of LastClearing plus one month are used, with the day fixed
            // at 15. A clearing in December therefore gives the 15th of January in the following
            // year.
            var month = purse.LastClearing.AddMonths(1);
            Assert.Contains("LocationNameLabel: \"Werk Süd\"", screen);
            Assert.Contains("AmountValueLabel: \"0.00 €\"", screen);
            Assert.Contains($"Next clearing: {new DateTime(month.Year, month.Month, 15).ToShortDateString()} or 40.00 €", screen);
        }

        [Fact]
        public void AddLocationByTokenCodeAndItsErrorsAnsweredByAlerts()
        {
            using var phone = new Phone(withServer: true);
            var userId = phone.NewUserOnDashboard().Id.ToString();
            phone.Send("tap AddLocationLinkButton", "Scan QR code");
            Assert.Contains("This QR code is not a valid invitation.", phone.Send("type " + phone.QrImage("no invitation")));
            // "Ok" closes the invalid-invitation alert, and the link is tapped again because the
            // alert ends the add flow.
            phone.Send("Ok", "tap AddLocationLinkButton", "Enter token code");
            Assert.Contains("The entered token is invalid.", phone.Send("type XYZ999ZZ"));
            phone.Send("Cancel", "tap AddLocationLinkButton", "Enter token code");
            Assert.Contains("LocationNameLabel: \"Kantine Nord\"", phone.Send("type abc123de"));
            Assert.Contains(phone.Server.Store.Data.Purses, p => p.UserId == Guid.Parse(userId) && p.LocationId == 1);

            // the join refreshed the token; the next start still unlocks with the PIN
            phone.Session.Dispose();
            phone.Start();
            Assert.Contains("LocationNameLabel: \"Kantine Nord\"", phone.EnterPin());

            // a second location is added from the Locations page
            string AddFromLocations(string token)
            {
                // Locations has no route, so it is pushed as a modal on the main thread, and Wait
                // holds the test until the push is done and the taps reach the page.
                Device.InvokeOnMainThreadAsync(() => Shell.Current.Navigation.PushModalAsync(new meldaTo.Views.Popups.Locations())).Wait();
                phone.Send("tap AddLocationButton", "Enter token code");
                return phone.Send("type " + token);
            }
            Assert.Contains("This invitation belongs to another operator", AddFromLocations("OTH864PQ"));
            phone.Send("OK");
            Assert.Matches(@"\[alert\] Error\s+The token is invalid\.", AddFromLocations("ABC123DE"));
            // Neither refused token made a purse, so the user still has exactly the one from the
            // successful join.
            Assert.Single(phone.Server.Store.Data.Purses, p => p.UserId == Guid.Parse(userId));
        }
    }
}
