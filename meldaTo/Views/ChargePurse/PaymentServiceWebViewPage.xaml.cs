/*
 * Shows a payment service page in a web view, either to charge a purse or to register a payment
 * method, and listens on a SignalR hub for the server to report the outcome. The two-argument
 * constructor stores the mode and purse id, builds the hub connection with the user's access
 * token, and registers handlers for two hub messages. OnAppearing starts the connection and then
 * loads the URL for the mode with a bearer cookie. OnDisappearing stops the connection. When a
 * message names the current purse, its handler stops the connection and pops every modal page,
 * which closes this page as well.
 */
using Microsoft.AspNetCore.SignalR.Client;
using meldaTo.Classes;
using meldaTo.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views.ChargePurse

{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PaymentServiceWebViewPage : ContentPage
    {
        /// <summary>
        /// Built only in the two-argument constructor, and shared by the hub handlers, OnAppearing
        /// and OnDisappearing, which start and stop it.
        /// </summary>
        private HubConnection hubConnection;

        public PaymentServiceWebViewPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Goes into the query string of the page URL, while the hub handlers compare against
        /// App.MemoryObjects.currentPurse rather than this value.
        /// </summary>
        private Guid PurseUUID { get; set; }
        private double Amount { get; set; }
        /// <summary>
        /// Chooses which of the two URLs OnAppearing loads; any other value leaves the web view
        /// without a source.
        /// </summary>
        private WebViewMode Mode { get; set; }

        private string AmountInCent { get; set; }
        public PaymentServiceWebViewPage(WebViewMode mode, Guid purseUUID)
        {
            Mode = mode;
            PurseUUID = purseUUID;

            hubConnection = new HubConnectionBuilder()
                .WithUrl(ServiceAddress.Resolve("https://gateway.example/ws/notification/paymenthub"),
                options =>
                {
                    // The provider reads UserServiceClient.AccessToken each time the connection
                    // asks for a token, so a reconnect uses the current value.
                    options.AccessTokenProvider = async () => { return UserServiceClient.AccessToken; };
                })
                .WithAutomaticReconnect()
                .Build();

            // The message is JSON for a PurseChargeNotification; any exception while parsing or
            // comparing is shown to the user as an alert.
            hubConnection.On<string>("PurseSuccessfulCharged", async message => {
                try
                {

                    var purseChargeNotification = JsonConvert.DeserializeObject<PurseChargeNotification>(message);

                    // Notifications for other purses do nothing, so only the purse currently held
                    // in memory closes the pages.
                    if (purseChargeNotification.PurseUUID == App.MemoryObjects.currentPurse.Uuid)
                    {
                        App.ConsoleLog("[SignalR(/paymenthub:PurseSuccessfulCharged)] Message: [" + purseChargeNotification.PurseUUID.ToString() + "] => " + message, "");

                        try
                        {
                            await hubConnection.StopAsync();
                        }
                        catch (Exception ex)
                        {
                            App.ConsoleLog("[PaymentServiceWebView - OnDisappearing] EXECEPTION: " + ex.ToString(), "");
                        }

                        //currently close all modal pages!
                        try
                        {
                            // The count is taken once before popping, so the loop pops exactly
                            // that many modals, including this page.
                            int numModals = Application.Current.MainPage.Navigation.ModalStack.Count;
                            for (var currModal = 0; currModal < numModals; currModal++)
                            {
                                // Hub callbacks may run off the UI thread, so each pop is
                                // marshalled to the main thread and awaited before the next.
                                await Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.Navigation.PopModalAsync(false));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    } //else ignore!
                }
                catch (Exception ex)
                {
                    await Device.InvokeOnMainThreadAsync(() => DisplayAlert(bradalin.RESX.AppResources.Exception, ex.Message, "Ok"));
                }
            });

            hubConnection.On<string>("PaymentMethodRegistered", async message => {

                App.ConsoleLog("Get SignalR Event", "");
                
                // This message carries the bare purse id as text rather than JSON.
                Guid.TryParse(message, out Guid purseUuidFromSVC);

                if (purseUuidFromSVC == App.MemoryObjects.currentPurse.Uuid)
                {
                    App.ConsoleLog("[SignalR(/paymenthub:PaymentMethodRegistered)] PurseUUID:  => " + message, "");
                  
                    try
                    {
                        await hubConnection.StopAsync();
                    }
                    catch (Exception ex)
                    {
                        App.ConsoleLog("[PaymentServiceWebView - OnDisappearing] EXECEPTION: " + ex.ToString(), "");
                    }


                    App.ConsoleLog("SignalR HubConnection [/paymenthub] stopped!", "");

                    //currently close all modal pages!
                    int numModals = Application.Current.MainPage.Navigation.ModalStack.Count;
                    // Unlike the charge handler, each pop has its own try block, so one failed pop
                    // does not stop the remaining ones.
                    for (var currModal = 0; currModal < numModals; currModal++)
                    {
                        try
                        {
                            App.ConsoleLog("Close modal " + currModal.ToString(), "");
                            await Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.Navigation.PopModalAsync(false));
                            App.ConsoleLog("Modal closed! " + currModal.ToString(), "");

                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });

            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            try
            {
                // Starting the hub before setting the web view source lets a notification sent
                // while the page loads reach the handlers.
                await hubConnection.StartAsync();
                App.ConsoleLog("SignalR HubConnection [/paymenthub] start!", "");
                int count = 0;
                // Polls the state every 50 ms for at most 100 tries, about five seconds, and
                // carries on even if the state never becomes Connected.
                do
                {
                    if (count >= 100)
                        break;
                    Thread.Sleep(50);
                    count++;
                }
                while (hubConnection.State != HubConnectionState.Connected);
                App.ConsoleLog("SignalR HubConnection [/paymenthub] started!", "");
            }
            catch (Exception ex)
            {
                // A start failure is only reported, and the web view is still loaded below.
                await DisplayAlert(bradalin.RESX.AppResources.Exception, ex.Message, "Ok");
            }

            if (Mode == WebViewMode.CHARGE_PURSE)
            {
                // The purse id and the device locale are passed in the query string.
                var uri = new Uri(ServiceAddress.Resolve("https://gateway.example/payment/chargepurse?purseUUID=" +  PurseUUID.ToString() + "&locale=" + App.GetCurrentDeviceLocale()));

                CookieContainer cookieContainer = new CookieContainer();

                // The access token travels as an Authorization cookie scoped to the host and root
                // path of the URL, and it expires one hour from now in local time.
                Cookie cookie = new Cookie();
                cookie.Name = "Authorization";
                cookie.Expires = DateTime.Now.AddHours(1);
                cookie.Value = "Bearer " + UserServiceClient.AccessToken;
                cookie.Domain = uri.Host;
                cookie.Path = "/";
              
                cookieContainer.Add(cookie);

                paymentServiceWebView.Cookies = cookieContainer;

                paymentServiceWebView.Source = uri.ToString();
            }

            if (Mode == WebViewMode.REGISTER)
            {
                // Same as the charge branch except for the registration path.
                var uri = new Uri(ServiceAddress.Resolve("https://gateway.example/payment/registration?purseUUID=" + PurseUUID.ToString() + "&locale=" + App.GetCurrentDeviceLocale()));

                CookieContainer cookieContainer = new CookieContainer();

                Cookie cookie = new Cookie();
                cookie.Name = "Authorization";
                cookie.Expires = DateTime.Now.AddHours(1);
                cookie.Value = "Bearer " + UserServiceClient.AccessToken;
                cookie.Domain = uri.Host;
                cookie.Path = "/";

                cookieContainer.Add(cookie);

                paymentServiceWebView.Cookies = cookieContainer;

                paymentServiceWebView.Source = uri.ToString();
            }
        }

        protected override async void OnDisappearing()
        {
            App.ConsoleLog("OnDisappearing", "");
            try
            {
                // This also runs after a handler has already stopped the connection; any exception
                // here is only logged.
                await hubConnection.StopAsync();
            }
            catch (Exception ex)
            {
                App.ConsoleLog("[PaymentServiceWebView - OnDisappearing] EXECEPTION: " + ex.ToString(), "");
            }
        }

        async void CancelButton_Clicked(Object sender, EventArgs e)
        {
            // Pops only the top modal, whereas the hub handlers pop all of them.
            await Navigation.PopModalAsync();
        }

        private void paymentServiceWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Unsubscribing on the first call means the view is made visible once, after the first
            // page has loaded, and later navigations inside the payment flow leave visibility
            // alone.
            paymentServiceWebView.Navigated -= paymentServiceWebView_Navigated;

            App.ConsoleLog("paymentServiceWebView_Navigated", "");
            try
            {
                paymentServiceWebView.IsVisible = true;
            }
            catch (Exception ex)
            {
                App.ConsoleLog("EXCEPTION on paymentServiceWebView_Navigated: " + ex.Message, "");
            }
        }
    }
}
