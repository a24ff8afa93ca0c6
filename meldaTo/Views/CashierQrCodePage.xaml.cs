/*
 * Shows a scannable QR code for a temporary pay token of the current purse and keeps it current
 * while the page is shown modally. Refresh checks connectivity, reloads the purse, fetches a new
 * token, renders its QR image and returns the token's TTL in seconds. OnAppearing uses that TTL to
 * start a repeating refresh timer, then opens a SignalR hub connection that reacts to payment and
 * token-use messages. The timer, the hub connection and the latest token are fields shared by
 * these handlers; OnDisappearing tears the timer and hub down again.
 */
using Microsoft.AspNetCore.SignalR.Client;
using myc_RestClients.ClientService;
using meldaTo.Classes;
using meldaTo.Models;
using meldaTo.Views.Popups;
using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CashierQrCodePage : ContentPage
    {
        System.Timers.Timer refreshTimer;
        HubConnection hubConnection;
        CreateTemporaryPayTokenResponse temporaryPayToken;

        public CashierQrCodePage()
        {
            InitializeComponent();
        }

        void Beep(int loopCount = 1)
        {
            var audioPlayer = CrossSimpleAudioPlayer.Current;
            audioPlayer.Load("singleBeep.wav");
            for (int i = 0; i < loopCount; i++)
        	{
                audioPlayer.Play();
        	}
        }

        /// <summary>
        /// Only the text after the first comma is decoded as Base64; a string with no comma makes
        /// index 1 throw. Setting the image is also what re-enables the refresh button.
        /// </summary>
        void SetImageSource(QrCodeResponseModel qrCode)
        {
            var qrBase64 = qrCode.QrCodeAsBase64.Split(',')[1];
            var qrBytes = Convert.FromBase64String(qrBase64);
            Stream stream = new MemoryStream(qrBytes);
            var bitmap = ImageSource.FromStream(() => stream);
            QrCodeImage.Source = bitmap;
            RefreshQRButton.IsEnabled = true;
        }

        /// <summary>
        /// Runs at the start of every Refresh, so the button stays disabled while a refresh is in
        /// progress, and also afterwards if Refresh exits early while offline.
        /// </summary>
        void RemoveImageSource()
        {
            QrCodeImage.Source = null;
            RefreshQRButton.IsEnabled = false;
        }

        /// <summary>
        /// Returns 0 when the client service is unreachable, so the caller can tell that no token
        /// was fetched.
        /// </summary>
        async Task<int> Refresh()
        {
            RemoveImageSource();

            var isClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!isClientServiceReachable)
            {
                await DisplayAlert(bradalin.RESX.AppResources.Exception, bradalin.RESX.AppResources.OfflineDetail, "Ok");
                return 0;
            }

            await App.MemoryObjects.ReloadPurse(App.MemoryObjects.currentPurse);
            Stopwatch temporaryPayTokenSW = Stopwatch.StartNew();
            this.temporaryPayToken = await ClientServiceClient.GetTemporaryPayToken(App.MemoryObjects.currentPurse.Uuid.ToString());
            temporaryPayTokenSW.Stop();
            // The null-conditional only guards this log line; the next call dereferences the token
            // directly.
            App.ConsoleLog($"[CashierQrCodePage {{{temporaryPayTokenSW.ElapsedMilliseconds.ToString()}ms}}]", $"GetTemporaryPayToken => TTL: {this.temporaryPayToken?.TtlInSeconds}");
            Stopwatch qrCodeSW = Stopwatch.StartNew();
            var qr_code = await ClientServiceClient.GenerateQrCode(this.temporaryPayToken.PayToken.ToString(), 300, 300);
            qrCodeSW.Stop();
            App.ConsoleLog($"[CashierQrCodePage {{{qrCodeSW.ElapsedMilliseconds.ToString()}ms}}]", $"Generate QR-Code => LocationUuid: {App.MemoryObjects.currentLocation.Uuid}");

            BalanceLabel.Text = $"{NumberConverting.MoneyString(App.MemoryObjects.currentPurse.Balance)} {App.MemoryObjects.currentCurrency.Symbol}";

            SetImageSource(qr_code);

            return this.temporaryPayToken.TtlInSeconds;
        }

        protected override async void OnAppearing()
        {
            App.goToDashboardRequest += App_goToDashboardRequest;
            var ttl = await Refresh();
            if (!Navigation.ModalStack.Contains(this))
            {
                // closed while refreshing: OnDisappearing has torn down already, start no timer and hub
                return;
            }

            // A timer left over from an earlier appearance is stopped before a new one replaces
            // it.
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
            }

            App.ConsoleLog($"[CashierQrCodePage] TTL = {ttl} Seconds: Setup Timer!", "");
            // A TTL of 0, such as from an offline Refresh, starts no timer. Otherwise the interval
            // is in milliseconds: a TTL of 60 gives 60000 ms.
            if (ttl > 0)
            {
                // System.Timers.Timer repeats by default, so this fires every TTL seconds. The
                // interval stays fixed at this first TTL; later Refresh results do not change it.
                refreshTimer = new System.Timers.Timer(ttl * 1000);
                // Elapsed is raised on a pool thread, so the refresh is marshalled onto the main
                // thread, where it can update UI controls.
                refreshTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs e) => Device.BeginInvokeOnMainThread(async () =>
                {
                    App.ConsoleLog("[CashierQrCodePage] refreshTimer fires! TTL = " + ttl.ToString(), "");
                    await Refresh();
                });
                refreshTimer.Start();
            }

            // Connection failures are only logged, so the QR code still works without live
            // notifications.
            try
            {
                hubConnection = new HubConnectionBuilder()
                    .WithUrl(ServiceAddress.Resolve("https://gw2.notify.example/ws/notification/poshub"), o =>
                    {
                        o.AccessTokenProvider = async () => { return UserServiceClient.AccessToken; };
                    })
                    .WithAutomaticReconnect()
                    .Build();
                await hubConnection.StartAsync();
                App.ConsoleLog("[CashierQrCodePage] SignalR HubConnection [/poshub] started!", "");
            }
            catch (Exception Ex)
            {
                App.ConsoleLog(Ex.ToString(), "");
            }

            // If StartAsync threw, the connection was already assigned, so the handlers are still
            // registered on it.
            if (hubConnection != null)
            {
                hubConnection.On<string>("PaymentDone", (message) =>
                {
                    var notification = JsonConvert.DeserializeObject<PaymentDoneNotificationModel>(message);
                    // Messages for other purses are ignored; only payments to the purse on display
                    // open the PaymentDone page.
                    if (notification.PurseUUID == App.MemoryObjects.currentPurse.Uuid)
                    {
                        App.ConsoleLog($"[CashierQrCodePage][SignalR(/poshub)] Message: [{notification.PurseUUID.ToString()}] => {message}", "");
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PushModalAsync(new PaymentDone(notification, 10, false), false);
                        });
                    }
                });
                hubConnection.On<string>("TemporaryPaymentTokenUsed", (message) =>
                {
                    // Compared against the newest token only. After a refresh replaces
                    // temporaryPayToken, use of an older token triggers no beep.
                    if (message == this.temporaryPayToken.PayToken.ToString())
                    {
                        App.ConsoleLog("[CashierQrCodePage][SignalR(/poshub)] TemporaryPaymentTokenUsed => Used by POS", "");
                        Beep(1);
                    }
                });
            }
        }

        /// <summary>
        /// Subscribed in OnAppearing and removed in OnDisappearing, so it only pops this page while
        /// it is showing.
        /// </summary>
        private void App_goToDashboardRequest(object sender, EventArgs e)
        {
            App.ConsoleLog($"[CashierQrCodePage] Received Event: goToDashboard => popModal!", "");
            this.Dispatcher.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopModalAsync(false);
            });
        }

        /// <summary>
        /// Stop failures are logged rather than rethrown, and the connection is cleared either way.
        /// The next OnAppearing then always builds a new one.
        /// </summary>
        async Task Teardown()
        {
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                App.ConsoleLog($"[CashierQrCodePage] refreshTimer stopped and disposed!", "");
            }

            try
            {
                await hubConnection.StopAsync();
            }
            catch (Exception Ex)
            {
                App.ConsoleLog($"[CashierQrCodePage][Exception]", Ex.Message);
            }
            App.ConsoleLog("[CashierQrCodePage] SignalR HubConnection [/poshub] stopped & removed!", "");
            hubConnection = null;
        }

        protected override async void OnDisappearing()
        {
            await Teardown();
            App.goToDashboardRequest -= App_goToDashboardRequest;
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
        }

        private async void RefreshButton_Clicked(object sender, EventArgs e)
        {
            // The returned TTL is ignored here, so a manual refresh does not reschedule the timer.
            await Refresh();
        }
    }
}
