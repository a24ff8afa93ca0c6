/*
 * Loads a server-rendered RFID card list for the current purse into a web view, passing the user's
 * access token as an Authorization cookie. The purse id is read once at construction, while the
 * URL and cookie are rebuilt each time the page appears.
 */
using System;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using bradalin.RESX;

using meldaTo.Classes;


namespace meldaTo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RfidCardsWebViewPage : ContentPage
    {
        Guid PurseUUID;

        public RfidCardsWebViewPage()
        {
            PurseUUID = App.MemoryObjects.currentPurse.Uuid;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            var url = ServiceAddress.Resolve("https://gateway.example/api/client");
            // Replace removes every "/api" substring in the resolved address, not only the first.
            url = url.Replace("/api", "");

            var uri = new Uri(url + "/RazorPages/ListRfidCards?purseUUID=" + PurseUUID.ToString()
                + "&locale=" + App.GetCurrentDeviceLocale());
            System.Net.CookieContainer cookieContainer = new System.Net.CookieContainer();

            // The bearer token goes in a cookie limited to the target host and root path, expiring
            // one hour from local time.
            var cookieAuthorization = new System.Net.Cookie()
            {
                Name = "Authorization",
                Expires = System.DateTime.Now.AddHours(1),
                Value = "Bearer " + UserServiceClient.AccessToken,
                Domain = uri.Host,
                Path = "/"
            };

            cookieContainer.Add(cookieAuthorization);
            RfidCardsWebView.Cookies = cookieContainer;

            RfidCardsWebView.Source = uri.ToString();
        }

        void RfidCardsWebView_Navigated(System.Object sender, Xamarin.Forms.WebNavigatedEventArgs e)
        {
            // The view becomes visible only once a navigation finishes.
            RfidCardsWebView.IsVisible = true;
        }


        async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
