/*
 * Loads a web page into a WebView each time the page appears, passing the user's access token as a
 * bearer cookie for the page's host, and reveals the view after navigation; the back button closes
 * the page.
 */
using System;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using meldaTo.Classes;

namespace meldaTo.Views
{
    public partial class Impressum : ContentPage
    {
        public Impressum()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            string baseUrl = ServiceAddress.Resolve("https://gateway.example/notification/razorpages");
            Uri impressumUri = new Uri(baseUrl + "/Impressum");
            CookieContainer cookieContainer = new CookieContainer();
            // Domain is the host and Path is "/", so the cookie goes with any path on that host;
            // it expires one hour after local time.
            Cookie authCookie = new Cookie
            {
                Name = "Authorization",
                Expires = DateTime.Now.AddHours(1d),
                Value = "Bearer " + UserServiceClient.AccessToken,
                Domain = impressumUri.Host,
                Path = "/"
            };
            cookieContainer.Add(authCookie);
            // The cookies are set before Source, so the first request carries them.
            ImpressumWebView.Cookies = cookieContainer;
            ImpressumWebView.Source = impressumUri.ToString();
        }

        private void ImpressumWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Navigated fires after each navigation ends, successful or not.
            ImpressumWebView.IsVisible = true;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            // Pops the modal stack, so the page must have been shown modally.
            await Navigation.PopModalAsync();
        }
    }
}
