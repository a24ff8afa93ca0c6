/*
 * Shows the current purse's transaction list in an embedded web view, passing the user's access
 * token as an Authorization cookie. The purse id is fixed when the page is built, while the URL
 * and cookie are rebuilt each time the page appears. The web view becomes visible once a
 * navigation completes, and the back button steps through web history before closing the modal
 * page.
 */
using System;
using System.Net;
using bradalin.RESX;
using meldaTo.Classes;
using meldaTo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TransactionWebViewPage : ContentPage
	{
        Guid PurseUUID;
        public TransactionWebViewPage()
		{
            // Captured once, so a later change of current purse doesn't change this page.
            PurseUUID = App.MemoryObjects.currentPurse.Uuid;
            InitializeComponent ();
		}

		protected override void OnAppearing()
		{
            string url = UserServiceClient.currentBaseUrl;
            // A base URL ending in "/api" becomes the site root that serves the razor pages;
            // Replace removes every occurrence.
            url = url.Replace("/api", "");
            var transactionsUri = new Uri(url + "/razorpages/listtransactions?purseUUID=" + PurseUUID.ToString() + "&locale=" + App.GetCurrentDeviceLocale());

            CookieContainer currentCookies = new CookieContainer();
            // Domain matches the target host so the cookie goes with that request; it expires one
            // hour after this call.
            var currentCookie = new Cookie()
            {
                Name = "Authorization",
                Expires = DateTime.Now.AddHours(1),
                Value = "Bearer " + UserServiceClient.AccessToken,
                Domain = transactionsUri.Host,
                Path = "/"
            };
            currentCookies.Add(currentCookie);

            transactionWebView.Cookies = currentCookies;
            transactionWebView.Source = transactionsUri.ToString();
        }


        void transactionWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            transactionWebView.IsVisible = true;
        }

        async void BackButton_Clicked(object sender, System.EventArgs e)
        {
            transactionWebView.Navigated -= transactionWebView_Navigated; //otherwise we trap in visibility
            // The modal page is popped only when the web view has no earlier page to return to.
            if (transactionWebView.CanGoBack)
            {
                transactionWebView.GoBack();
            }
            else{
                await Navigation.PopModalAsync();
            }
        }
    }
}
