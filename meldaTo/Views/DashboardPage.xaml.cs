/*
 * Runs the dashboard screen. On appearing it checks the client service, loads or reloads the
 * current purse and shows balance, location and clearing limits, or offers an add-location button
 * when no purse loads. A location is added by scanning an invitation QR code or typing a short
 * token; either resolves to a purse, or to a template that becomes a new purse, and the invitation
 * is then redeemed. Vending payment picks a machine by QR code or typed 8-digit number, loads
 * vending base data and connects over BLE. Connection-state events then drive the labels and a
 * SkiaSharp status circle through shared color, mode and counter fields. A finished sale is priced
 * from the machine's article and price mappings, sent as one transaction, and followed by a
 * disconnect, a purse reload and a result page.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using meldaTo.Classes;
using meldaTo.Helpers;
using meldaTo.Models;
using meldaTo.Services;
using meldaTo.Views.ChargePurse;
using meldaTo.Views.Popups;
using myc_RestClients.ClientService;
using bradalin.RESX;
using Plugin.Fingerprint;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Color = Xamarin.Forms.Color;
using Thread = System.Threading.Thread;

namespace meldaTo.Views
{
    public partial class DashboardPage : ContentPage
    {
        /// <summary>
        /// Makes checkAGB do its work only once per page instance. The first call increments it and
        /// nothing here resets it.
        /// </summary>
        int AGB_Counter;
        /// <summary>
        /// Vending machine chosen by the user; 0 means none. ConnectVending, the state-change
        /// handler and Ble_SaleComplete each look the machine up again by this number, so it must
        /// stay set for the whole connection.
        /// </summary>
        int machineNumber = 0;
        /// <summary>
        /// Modes of the status circle. SetVendingStatusCircle starts a timer per mode, and the
        /// paint handler picks its drawing by mode.
        /// </summary>
        enum CircleAnimationType : int {
            CONNECTING, CONNECTED, NOTCONNECTED
        }
        /// <summary>
        /// Set when the balance has reached the machine. The one-second timer subtracts it from now
        /// to show how long the connection has been up.
        /// </summary>
        DateTime connectionStarted;
        /// <summary>
        /// When true, ConnectVending subscribes to training product selections instead of sale
        /// completion, and DisconnectVending ends the journal's training mode. Every disconnect
        /// sets it back to false.
        /// </summary>
        bool useTrainingMode = false;
        /// <summary>
        /// Machine resolved in the vending tap handler and used by the training journal calls;
        /// DisconnectVending clears it. Ble_SaleComplete declares its own local of the same name
        /// and does not read this field.
        /// </summary>
        VendingMachine vendingMachine;

        public bool AddLocation { get; set; }
      
        /// <summary>
        /// Drawing state read by VendingStatusCircle_PaintSurface on every redraw: the fill color,
        /// the animation mode, and a frame counter advanced by the timers in
        /// SetVendingStatusCircle. Clearing isAnimated makes any running timer return false on its
        /// next tick and stop.
        /// </summary>
        Color currentCircleColor = Color.Red;
        CircleAnimationType currentCircleAnimation = CircleAnimationType.NOTCONNECTED;
        int circleAnimationCounter = 0;
        bool  isAnimated = false;
        
        /// <summary>
        /// isVendingConnecting becomes true on the CONNECTING event, and isVendingConnected only
        /// once the balance has been sent (SALDO_SENT). DisconnectVending clears both, and calls
        /// the BLE disconnect only if one of them is set.
        /// </summary>
        bool isVendingConnected = false;
        bool isVendingConnecting = false;
        
        /// <summary>
        /// Subscribes to the shell's about and settings messages, builds the UI, asks about
        /// biometrics when no biometric settings row exists yet, and hooks the app-wide alert and
        /// label-update events.
        /// </summary>
        public DashboardPage()
        {
            MessagingCenter.Subscribe<AppShell>(this, "ShowAboutPopup", async messageSender =>
            {
                Thread.Sleep(200);
                await Navigation.PushModalAsync(new AboutPopup());
            });
            MessagingCenter.Subscribe<AppShell>(this, "ShowSettings", async messageSender =>
            {
                Thread.Sleep(200);
                await Navigation.PushModalAsync(new SettingsPage());
            });

            InitializeComponent();
            // Reads biometric settings synchronously. An empty result means the user has never
            // answered the biometric question.
            var bios = App.Database.GetBioItemsAsync().Result;
            if (bios.Count() == 0)
            {
                // BiometricActivation is async void, so the constructor goes on without waiting
                // for the prompt or the save.
                BiometricActivation();
            }

            App.fireAlert += App_fireAlert;
            AppShell.fireAlert += AppShell_fireAlert;
            App.updateLabels += App_updateLabels;
        }
        /// <summary>
        /// Acts only when a fingerprint or face sensor is available. It asks with the Face ID
        /// wording on iOS and the fingerprint wording on Android, then stores one BiometricSettings
        /// row linked to the first user settings row. On any other platform neither prompt runs,
        /// answer stays false, and a row with biometrics off is still saved.
        /// </summary>
        private async void BiometricActivation()
        {
            if (await CrossFingerprint.Current.IsAvailableAsync(false))
            {
                bool answer = false;

                if (Device.RuntimePlatform == Device.iOS)
                {
                    answer = await DisplayAlert(
                        bradalin.RESX.AppResources.Question,
                        bradalin.RESX.AppResources.ActivateFaceId,
                        bradalin.RESX.AppResources.Yes,
                        bradalin.RESX.AppResources.No);
                }

                if (Device.RuntimePlatform == Device.Android)
                {
                    answer = await DisplayAlert(
                        bradalin.RESX.AppResources.Question,
                        bradalin.RESX.AppResources.ActivateFingerprint,
                        bradalin.RESX.AppResources.Yes,
                        bradalin.RESX.AppResources.No);
                }

                // Needs at least one user settings row; the first row's Id links the new biometric
                // row.
                var userSettings = App.Database.GetItemsAsync().Result;

                // Both branches set BiometricActivation_Answer to true, and only
                // Biometric_Activated follows the user's choice. Because the constructor prompts
                // only when no row exists, the question is asked at most once per database.
                if (answer)
                {
                    await App.Database.SaveItemAsync(new Classes.LocalDatabase.BiometricSettings()
                    {
                        UserSettings_Id = userSettings[0].Id,
                        NoOfBiometricsLogin =0, 
                        Biometric_Activated = true, 
                        BiometricActivation_Answer = true
                    });
                }
                else
                {
                    await App.Database.SaveItemAsync(new Classes.LocalDatabase.BiometricSettings()
                    {
                        UserSettings_Id = userSettings[0].Id,
                        NoOfBiometricsLogin = 0,
                        Biometric_Activated = false,
                        BiometricActivation_Answer = true
                    });
                }
            }
        }

        
        /// <summary>
        /// Both alert handlers show the raised event's message under the Exception title. The
        /// returned task is not awaited, so the handler returns before the alert closes.
        /// </summary>
        private void AppShell_fireAlert(object sender, AppShell.fireAlertEventArgs e)
        {
            DisplayAlert(AppResources.Exception, e.alertMessage, "Ok");
        }

        private void App_fireAlert(object sender, App.fireAlertEventArgs e)
        {
            DisplayAlert(AppResources.Exception, e.alertMessage, "Ok");
        }

        /// <summary>
        /// Lets other parts of the app refresh the balance and location text through
        /// App.updateLabels.
        /// </summary>
        void App_updateLabels(object sender, EventArgs e)
        {
            UpdateValueLabels();
        }
        private async Task ShowOfflineAlert()
        {
            await DisplayAlert(AppResources.OfflineHeader, AppResources.OfflineDetail, "Ok");
        }
        /// <summary>
        /// Takes the cached latest AGB, or loads it for the current user when the cache is empty.
        /// It pushes the AGB page modally only if an AGB exists and the user has not accepted it;
        /// if loading still yields null, nothing is shown.
        /// </summary>
        private async Task checkAGB()
        {
            if (AGB_Counter == 0)
            {
                AGB_Counter++;
                App.ConsoleLog("DashboardPage - checkAGB", "");
                var latestAgb = App.MemoryObjects.latestAgb;

                if (latestAgb == null)
                {
                    await App.MemoryObjects.LoadLatestAGB(App.currentUser.UserService_UserId);
                    latestAgb = App.MemoryObjects.latestAgb;
                }

                if (latestAgb != null && !latestAgb.AcceptedByUser)
                {
                    App.ConsoleLog("DashboardPage - Push AGBWebView", "");
                    await Navigation.PushModalAsync(new AGBPage(latestAgb));
                }
            }
        }

        /// <summary>
        /// Leaving the page drops a live vending connection unless training mode is on. A
        /// connection still in progress, with only isVendingConnecting set, is not disconnected
        /// here.
        /// </summary>
        protected override async void OnDisappearing()
        {
            if (isVendingConnected && !useTrainingMode)
            {
                await DisconnectVending();
            }
        }

        /// <summary>
        /// Steps in order: connectivity check, client service info (load errors are ignored so the
        /// purse still loads), any pending add-location request, then a spinner while the purse
        /// loads or reloads, the values, and last the AGB check. When the service is unreachable,
        /// only the offline alert is shown.
        /// </summary>
        protected override async void OnAppearing()
        {
            App.ConsoleLog("DashboardPage - OnAppearing", "");
            bool IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (IsClientServiceReachable)
            {
                try
                {
                    await App.MemoryObjects.LoadClientServiceInfo();
                }
                catch (Exception e)
                {
                }


                // The request flag is cleared before the await. A later OnAppearing, such as one
                // after a modal from the add-location flow closes, then does not start the flow
                // again.
                if (App.TempStaticVariables.DashboardPayload.AddLocation)
                {
                    App.TempStaticVariables.DashboardPayload.AddLocation = false;
                    await AddNewLocation();
                }

                HidePurseValues();
                // With no cached purse, a false result from ReloadPurse by user id switches the
                // page to the add-location button instead of values. A cached purse is instead
                // reloaded in place, which refreshes values such as the last clearing time.
                if (App.MemoryObjects.currentPurse == null)
                {
                    var result = await App.MemoryObjects.ReloadPurse(App.currentUser.UserService_UserId);
                    if (!result)
                    {
                        ShowAddLocationButton();
                    }
                    else
                    {
                        UpdateValueLabels();
                    }
                }
                else
                {
                    await App.MemoryObjects.ReloadPurse(App.MemoryObjects.currentPurse); // Reload Purse with LastClearing -> Time
                    UpdateValueLabels();
                }
                // Runs in both branches. ShowPurseValues hides the extended info image when the
                // add-location button is visible.
                ShowPurseValues();
                await checkAGB();
            }
            else
            {
                await ShowOfflineAlert();
            }

           }

        #region User Interface Changing

        /// <summary>
        /// Stops the spinner and shows the values panel. The info image stays visible only while
        /// the add-location button is hidden, so a user without a purse sees no info image.
        /// </summary>
        private void ShowPurseValues()
        {
            LoadPurseActivityIndicator.IsRunning = false;
            PurseValuesStackLayout.IsVisible = true;
            ExtendedPurseInfoImage.IsVisible = true;

            if (AddLocationLinkButton.IsVisible)
            {
                ExtendedPurseInfoImage.IsVisible = false;
            }
            else
            {
                ExtendedPurseInfoImage.IsVisible = true;
            }
        }

        /// <summary>
        /// Hides values and runs the spinner while the purse loads; ShowPurseValues reverses this.
        /// </summary>
        private void HidePurseValues()
        {
            LoadPurseActivityIndicator.IsRunning = true;
            PurseValuesStackLayout.IsVisible = false;
            ExtendedPurseInfoImage.IsVisible = false;
        }

        /// <summary>
        /// Switches to purse mode. ShowAddLocationButton sets each of these controls the opposite
        /// way, so the two methods toggle the same set.
        /// </summary>
        private void RemoveAddLocationButton()
        {
            LoadPurseActivityIndicator.IsRunning = false;
            AddLocationLinkButton.IsEnabled = false;
            AddLocationLinkButton.IsVisible = false;
            LocationNameLabel.IsVisible = true;
            AmountValueLabel.IsVisible = true;
            DepositLabel.IsVisible = true;
            ButtonFrame.IsVisible = true;
            ExtendedPurseInfoImage.IsVisible = true;
            VendingStatusFrame.IsVisible = true;
        }

        /// <summary>
        /// Switches to no-purse mode: only the add-location button stays visible, and the purse
        /// labels, button frame, info image and vending status are hidden.
        /// </summary>
        private void ShowAddLocationButton()
        {
            LoadPurseActivityIndicator.IsRunning = false;
            AddLocationLinkButton.IsEnabled = true;
            AddLocationLinkButton.IsVisible = true;
            LocationNameLabel.IsVisible = false;
            AmountValueLabel.IsVisible = false;
            DepositLabel.IsVisible = false;
            ButtonFrame.IsVisible = false;
            ExtendedPurseInfoImage.IsVisible = false;
            VendingStatusFrame.IsVisible = false;

        }

        /// <summary>
        /// Needs currentLocation, currentPurse and currentCurrency already loaded. Shows the
        /// location name and the balance with its currency symbol, and for purses with a credit
        /// limit adds the next clearing date and the balance limit that would also trigger
        /// clearing.
        /// </summary>
        private void UpdateValueLabels()
        {
            LocationNameLabel.Text = App.MemoryObjects.currentLocation.Name;
            AmountValueLabel.Text = NumberConverting.MoneyString(App.MemoryObjects.currentPurse.Balance) + " " + App.MemoryObjects.currentCurrency.Symbol;
            if (App.MemoryObjects.currentPurse.CreditLimit > 0)
            {
                // Default clearing date is the last clearing plus ClearingDaysLimit days; for
                // example, a last clearing on 1 March with a 30-day limit gives 31 March.
                String DateString = App.MemoryObjects.currentPurse.LastClearing.AddDays(App.MemoryObjects.currentPurse.ClearingDaysLimit).Date.ToShortDateString();

                // A non-zero FixDayClearing replaces that with a fixed day in the month after the
                // last clearing. Last clearing 20 May with FixDayClearing 5: AddMonths gives 20
                // June, so the date becomes 5 June.
                if (App.MemoryObjects.currentLocation.FixDayClearing != 0)
                {
                    int nextMonthDay = App.MemoryObjects.currentLocation.FixDayClearing;
                    var nextclearingMonth = App.MemoryObjects.currentPurse.LastClearing.AddMonths(1);
                    DateString = new DateTime(nextclearingMonth.Year, nextclearingMonth.Month, nextMonthDay).ToShortDateString();
                }

                // Text reads "<NextClearing> <date> <Or> <limit> <symbol>", naming both triggers
                // for the next clearing.
                NextClearingLabel.Text = $"{AppResources.NextClearing} {DateString} {AppResources.Or} {NumberConverting.MoneyString(App.MemoryObjects.currentPurse.ClearingBalanceLimit)} {App.MemoryObjects.currentCurrency.Symbol}";
                NextClearingLabel.IsVisible = true;
            }
            else
            {
                NextClearingLabel.Text = "";
                NextClearingLabel.IsVisible = false;
            }
        }
        #endregion


        #region Event Handler

        /// <summary>
        /// Accepts a scan only when it splits on "##" into exactly two parts and the first part is
        /// four characters that parse to an integer of at least 1000. "1234##x" passes. "0123##x"
        /// parses to 123 and fails, and "12a4##x" fails to parse, leaving 0. The second part is not
        /// examined.
        /// </summary>
        private Boolean isValidTokenQrCode(string scanResult)
        {
            Boolean IsValid = false;
            var hasSplitDelimiter = scanResult.Contains("##");
            if (hasSplitDelimiter) {
                var splittedResult = scanResult.Split("##");
                if (splittedResult.Count() == 2)
                {
                    var tokenCodeString = splittedResult[0];
                    if (tokenCodeString.Count() == 4)
                    {
                        int tokenCode = 0;
                        Int32.TryParse(tokenCodeString, out tokenCode);
                        if (tokenCode != 0 && tokenCode >= 1000)
                        {
                            IsValid = true;
                        }
                    }
                }
            }
            return IsValid;
        }
        /// <summary>
        /// Resolves an invitation from a scanned QR code or a typed short token into a response
        /// holding a purse or a purse template. It then creates or adopts the purse, redeems the
        /// invitation, asks about payment registration when needed, and switches the page to purse
        /// mode. Cancelling the action sheet leaves the response null, and nothing further happens.
        /// </summary>
        private async Task AddNewLocation()
        {


            var IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();

            if (!IsClientServiceReachable)
            {
                await ShowOfflineAlert();
                return;
            }


            // Cancel returns the cancel text, which matches neither option below, so both branches
            // are skipped.
            var action = await DisplayActionSheet(AppResources.SelectInvitation, AppResources.Cancel, null, AppResources.ScanQRCode, AppResources.EnterTokenCode);

            ClientServiceClient.PurseInvitationResponse invitationResponse = null;
            if (action == AppResources.ScanQRCode)
            {

                try
                {
                    IQrScanningService qrScanningService = DependencyService.Get<IQrScanningService>();
                    var result = await qrScanningService.ScanAsync(AppResources.QrInvitationScannerTopText, AppResources.QrInvitationScannerBottomText);
                    if (!String.IsNullOrEmpty(result))
                    {

                        // A malformed code is rejected before any hourglass opens, so this path
                        // needs no close message.
                        if (!isValidTokenQrCode(result))
                        {
                            await DisplayAlert(AppResources.WrongQrCodeTitle, AppResources.WrongQrCodeMessage, "Ok");
                            return;
                        }



                        // The hourglass stays open while the code is resolved. The catch closes it
                        // on error; after a successful resolve, the same hourglass is relabelled
                        // and closed further down.
                        await Navigation.PushModalAsync(new GenericHourglass(AppResources.CreatePurse), false);
                        try
                        {

                            invitationResponse = await ClientServiceClient.ResolvePurseInvitationQrCode(result);

                        }
                        catch (Exception e)
                        {
                            MessagingCenter.Send(this, "hourGlass:Close");
                            await DisplayAlert(AppResources.Exception, e.Message, "OK");
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }


            if (action == AppResources.EnterTokenCode)
            {

                // The prompt text suggests the expected token shape. An empty or cancelled prompt
                // skips this branch.
                var result = await DisplayPromptAsync(AppResources.EnterTokenCode, "Token [ABC123DE]?", "OK", "Cancel");

                if (!String.IsNullOrEmpty(result))
                {
                    await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckTokenCode), false);

                    try
                    {


                        // IsShortTokenValid receives the token as typed, but resolution receives
                        // it upper-cased, so lower-case typing still resolves. An invalid token
                        // closes the hourglass and ends the method.
                        var validateTokenCodeResult = await NotificationServiceClient.IsShortTokenValid(result);
                        if (!validateTokenCodeResult)
                        {
                            MessagingCenter.Send(this, "hourGlass:Close");
                            await DisplayAlert(AppResources.TokenInvalid, AppResources.EnteredTokenIsInvalid, AppResources.Cancel);
                            return;
                        }
                        invitationResponse = await ClientServiceClient.ResolvePurseInvitationShortToken(result.ToUpper());

                    }
                    catch (Exception e)
                    {
                        MessagingCenter.Send(this, "hourGlass:Close");
                        await DisplayAlert(AppResources.Exception, e.Message, "OK");
                    }
                }
            }


            if (invitationResponse != null)
            {

                // An invitation whose template belongs to the location that is already current is
                // rejected as an invalid token.
                if (App.MemoryObjects.currentLocation != null && invitationResponse.purseTemplate != null && invitationResponse.purseTemplate.LocationId == App.MemoryObjects.currentLocation.Id)
                {
                    MessagingCenter.Send(this, "hourGlass:Close");
                    await DisplayAlert(AppResources.Exception, AppResources.TokenInvalid, "OK");
                    return;
                }

                // Relabels the hourglass that is still open from either input branch.
                MessagingCenter.Send(this, "hourGlass:ChangeMessage", AppResources.CreatePurse);


                Purse purse = null;
                // A template is turned into a new purse here. If the response also carries a ready
                // purse, that purse wins, because it is assigned afterwards.
                if (invitationResponse.purseTemplate != null)
                {
                    purse = await ClientServiceClient.CreatePurseFromTemplate(invitationResponse.purseTemplate, "", "", new List<ExternalCardNumber>());
                }


                if (invitationResponse.purse != null)
                {
                    purse = invitationResponse.purse;
                }

                if (purse != null)
                {
                    // The credit checks below read App.MemoryObjects.currentPurse after this
                    // reload.
                    await App.MemoryObjects.ReloadPurse(purse);

                    // Redeems the code echoed back in the response for the current user, whose id
                    // is parsed as a Guid. A user id that is not a Guid throws here.
                    await ClientServiceClient.RedeemInvitation(invitationResponse.RequestedQrCode, Guid.Parse(App.currentUser.UserService_UserId));
    
       
                    // A credit purse without a recurring payment token gets the registration
                    // question. The hourglass closes after the answer and before any registration
                    // page opens.
                    if (App.MemoryObjects.currentPurse.CreditLimit > 0 && App.MemoryObjects.currentPurse.PaymentProviderRecurringToken == null)
                    {
                        var result = await DisplayAlert(AppResources.NoPaymentRegistration, AppResources.NoPaymentRegistrationMessage, AppResources.Yes, AppResources.No);

                        MessagingCenter.Send(this, "hourGlass:Close");

                        if (result)
                        {
                            await Navigation.PushModalAsync(new PaymentServiceWebViewPage(WebViewMode.REGISTER, App.MemoryObjects.currentPurse.Uuid));
                        }
                   }
                    else
                    {
                        MessagingCenter.Send(this, "hourGlass:Close");
                    }
                    // The page switches to purse mode. A further reload runs in the background
                    // without being awaited, and the labels update from the values already loaded.
                    RemoveAddLocationButton();

                    _ = App.MemoryObjects.ReloadPurse();  // reload in Background
                    UpdateValueLabels();
                }
            }
        }

        /// <summary>
        /// Checks connectivity before starting the add-location flow, which repeats the check
        /// itself.
        /// </summary>
        async void AddLocationLinkButton_Clicked(object sender, EventArgs e)
        {
            var IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();

            if (!IsClientServiceReachable)
            {
                await ShowOfflineAlert();
                return;
            }

         
            await AddNewLocation();
        }

        /// <summary>
        /// Shows a checking hourglass during the connectivity check. A blocked purse gets only the
        /// block message with its reason, and an unregistered credit purse is sent to payment
        /// registration; otherwise the cashier QR page opens.
        /// </summary>
        private async void CashierPayGestureRecognizer_Tapped(object sender, EventArgs e)
        {

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            var IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!IsClientServiceReachable)
            {
                MessagingCenter.Send(this, "hourGlass:Close");
                await ShowOfflineAlert();
                return;
            }
            MessagingCenter.Send(this, "hourGlass:Close");

            if (App.MemoryObjects.currentPurse.Blocked)
            {
                await DisplayAlert(AppResources.BlockedPurseTitle,
                                   String.Format(AppResources.BlockedPurseMessage, App.MemoryObjects.currentPurse.BlockReason),
                                   "Ok");
                return;
            }


            if (App.MemoryObjects.currentPurse.CreditLimit > 0 && App.MemoryObjects.currentPurse.PaymentProviderRecurringToken == null)
            {
                var result = await DisplayAlert(AppResources.NoPaymentRegistration, AppResources.NoPaymentRegistrationMessage, AppResources.Yes, AppResources.No);
                if (result)
                {
                    await Navigation.PushModalAsync(new PaymentServiceWebViewPage(WebViewMode.REGISTER, App.MemoryObjects.currentPurse.Uuid));
                }
            }
            else
            {
                await Navigation.PushModalAsync(new CashierQrCodePage(), false);
            }
        }

        /// <summary>
        /// Needs machineNumber set and vending base data loaded, and returns silently if the
        /// machine is not found. Bluetooth is checked once more after 100 ms, then the purse
        /// balance, a card UID derived from the purse Uuid and the transaction counter are written
        /// to BLE.vc before handlers are attached and the connection starts.
        /// </summary>
        void ConnectVending()
        {
            if (machineNumber != 0)
            {
                var machine = App.MemoryObjects.vendingBaseData.VendingMachines.Where(x => x.MachineNumber == machineNumber).FirstOrDefault();
                if (machine != null)
                {
                    if (!Plugin.BLE.CrossBluetoothLE.Current.IsOn)
                    {
                        Thread.Sleep(100);
                        if (!Plugin.BLE.CrossBluetoothLE.Current.IsOn)
                        {
                            DisplayAlert(AppResources.NoBluetoothTitle, AppResources.NoBluetoothMessage, "Ok");
                            return;
                        }
                    }
                    BLE.vc.balance = (uint) (App.MemoryObjects.currentPurse.Balance);
                    BLE.vc.uid = NumberConverting.GetCardUID(App.MemoryObjects.currentPurse.Uuid);
                    BLE.vc.transactionCounter = (UInt16)App.MemoryObjects.currentPurse.TransCounter;
                    // Handlers are removed before attaching, so repeated connections never stack
                    // duplicates. Exactly one of the training or sale handlers is attached,
                    // depending on useTrainingMode.
                    BLE.VendingConnectionStateChanged -= BLE_VendingConnectionStateChanged;
                    BLE.TrainingProductSelected -= BLE_TrainingProductSelected;
                    BLE.SaleComplete -= Ble_SaleComplete;
                    BLE.VendingConnectionStateChanged += BLE_VendingConnectionStateChanged;
                    if (useTrainingMode)
                    {
                        BLE.TrainingProductSelected += BLE_TrainingProductSelected;
                    }
                    else
                    {
                        BLE.SaleComplete += Ble_SaleComplete;
                    }
                    // The idle timeout is 90 unless the machine defines its own
                    // ConnectionIdleTimeout.
                    int timeout = 90;
                    if (machine.ConnectionIdleTimeout != null)
                    {
                        timeout = (int)machine.ConnectionIdleTimeout;
                    }
                    BLE.ConnectToMaxiPlate(machine.EvisBleIdentifier, machine.BleMacAddress, machine.EvisCommunicationKeyHexString, timeout, useTrainingMode);
                }
            }
        }

        /// <summary>
        /// Detaches the state and sale handlers, disconnects BLE only if a connection was started,
        /// ends journal training mode while vendingMachine is still set, and then resets the
        /// circle, the labels and all connection state. TrainingProductSelected stays attached
        /// here; ConnectVending removes it before the next connection.
        /// </summary>
        private async Task DisconnectVending()
        {
            // Remove Eventhandlers BLE.*
            BLE.VendingConnectionStateChanged -= BLE_VendingConnectionStateChanged;
            BLE.SaleComplete -= Ble_SaleComplete;
            if (isVendingConnected || isVendingConnecting)
            {
                await BLE.DisconnectMaxiPlate();
            }
            
            // NOTCONNECTED clears isAnimated, so any running circle timer stops on its next tick.
            SetVendingStatusCircle(Color.Red, CircleAnimationType.NOTCONNECTED);
            VendingCancelButton.IsVisible = false;
            isVendingConnected = false;
            isVendingConnecting = false;
            if (useTrainingMode) {
                Classes.Journal.EndTrainingMode(vendingMachine);
            }

            useTrainingMode = false;
            vendingMachine = null;
            VendingNotConnectedLabel.IsVisible = true;
            VendingConnectedWithLabel.IsVisible = false;
            VendingConnectedSince.IsVisible = false;
            VendingStatusLabel.IsVisible = false;
        }

        /// <summary>
        /// Stores the color and mode and redraws. CONNECTING starts a 300 ms timer that moves the
        /// counter 1, 2, 3, 1 and so on. CONNECTED starts at 2, so the first frame shows the ring,
        /// then a 1000 ms timer alternates the counter between 1 and 2. Each timer runs only while
        /// isAnimated is set and the mode is still its own, so a mode change stops the old timer.
        /// </summary>
        void SetVendingStatusCircle(Color color, CircleAnimationType circleAnimation = CircleAnimationType.NOTCONNECTED)
        {
            currentCircleColor = color;
            VendingStatusCircle.InvalidateSurface();

            if (circleAnimation == CircleAnimationType.NOTCONNECTED)
            {
                isAnimated = false;
                currentCircleAnimation = CircleAnimationType.NOTCONNECTED;
            }

            if (circleAnimation == CircleAnimationType.CONNECTING)
            {
                currentCircleAnimation = CircleAnimationType.CONNECTING;
                circleAnimationCounter = 0;
                isAnimated = true;
                
                
                Device.StartTimer (TimeSpan.FromMilliseconds (300), () =>
                {

                    if (circleAnimationCounter >= 3) {
                        circleAnimationCounter = 0;
                    }
                    
                    VendingStatusCircle.InvalidateSurface();
                    circleAnimationCounter++;
                    return isAnimated && currentCircleAnimation == CircleAnimationType.CONNECTING;
                });


            }
            if (circleAnimation == CircleAnimationType.CONNECTED)
            {
                currentCircleAnimation = CircleAnimationType.CONNECTED;
                circleAnimationCounter = 2;
                isAnimated = true;
                
                VendingStatusCircle.InvalidateSurface();
                
                Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                {
                    if (circleAnimationCounter >= 2) 
                    {
                        circleAnimationCounter = 0;
                    }
                    
                    VendingStatusCircle.InvalidateSurface();
                    circleAnimationCounter++;
                    return isAnimated && currentCircleAnimation == CircleAnimationType.CONNECTED;
                });
            }
        }

        /// <summary>
        /// Does nothing while already connected. After the connectivity check it needs client
        /// service version 1.3 or later, and otherwise shows "coming soon". Then come the block
        /// check, Android permissions, payment registration (skipped for the TRAININGMODE purse),
        /// machine selection, base data load, the training choice and finally ConnectVending.
        /// </summary>
        private async void VendingPayGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (isVendingConnected)
            {
                // No action if we are already connected to Vending Machine
                return;
            }

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            var IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();
            
            if (!IsClientServiceReachable)
            {
                MessagingCenter.Send(this, "hourGlass:Close");
                await ShowOfflineAlert();
                return;
            }

            MessagingCenter.Send(this, "hourGlass:Close");
            
            // Version "1.3.0" passes with major 1 and minor 3, and "1.2.9" fails. "2" also passes,
            // because a major above 1 short-circuits before the minor part is read.
            var versionNumber = App.MemoryObjects.clientServiceInfo.Version.Split('.');
            
            if (int.Parse(versionNumber[0]) > 1 || (int.Parse(versionNumber[0]) == 1 && int.Parse(versionNumber[1]) >= 3))
            {
                if (App.MemoryObjects.currentPurse.Blocked)
                {
                    await DisplayAlert(AppResources.BlockedPurseTitle,
                        String.Format(AppResources.BlockedPurseMessage, App.MemoryObjects.currentPurse.BlockReason),
                        "Ok");
                    return;
                }

                
                // Check Bluetooth / Location Permissions on Android
                if (Device.RuntimePlatform == Device.Android)
                {
                    try
                    {
                        // Bluetooth permission is requested when it is not granted. Only the
                        // location status below decides whether to continue.
                        var btPermissions = DependencyService.Get<IBluetoothPermission>();
                        PermissionStatus btStatus = await btPermissions.CheckStatusAsync();
                        if (btStatus != PermissionStatus.Granted)
                        {
                            btStatus = await btPermissions.RequestAsync();
                        }

                        PermissionStatus locStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                        
                        if (locStatus != PermissionStatus.Granted)
                        {
                            // Whether or not the rationale flag is set, the same explanation is
                            // shown before location permission is requested.
                            var requestPermissionRation = await Plugin.Permissions.CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Location);
                            if (requestPermissionRation)
                            {
                                await DisplayAlert(AppResources.LocationPermission, AppResources.LocationPermissionDetail, "Ok");
                                locStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                            }
                            else
                            {
                                await DisplayAlert(AppResources.LocationPermission, AppResources.LocationPermissionDetail, "Ok");
                                locStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                            }
                        }
                        
                        // Only Unknown or Denied stop the flow. Any other status that is not
                        // Granted continues to machine selection.
                        if ((locStatus == PermissionStatus.Unknown) || (locStatus == PermissionStatus.Denied))
                        {
                            await DisplayAlert(AppResources.LocationNoPermission, AppResources.LocationNoPermissionDetail, "Ok");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the permission checks offers to open the app settings
                        // and ends the tap in both cases.
                        var goToAppSettingsResult = await DisplayAlert(AppResources.LocationPermission, AppResources.LocationPermissionDetailAppSettings, AppResources.OpenAndroidAppSettings, AppResources.No);
                        if (goToAppSettingsResult)
                        {
                            var appSettings = DependencyService.Get<IAppSettingsHelper>();
                            appSettings.OpenAppSettings();
                        }
                        return;
                    }
                }
                // Ende Check Bluetooth / Location Permissions on Android
                
                if (App.MemoryObjects.currentPurse.CreditLimit > 0 && App.MemoryObjects.currentPurse.PaymentProviderRecurringToken == null && App.MemoryObjects.currentPurse.Name != "TRAININGMODE")
                {
                    var result = await DisplayAlert(AppResources.NoPaymentRegistration, AppResources.NoPaymentRegistrationMessage, AppResources.Yes, AppResources.No);
                    if (result)
                    {
                        await Navigation.PushModalAsync(new PaymentServiceWebViewPage(WebViewMode.REGISTER, App.MemoryObjects.currentPurse.Uuid));
                    }
                }
                else
                {
                    // Reset so that a cancelled sheet, cancelled scan or empty prompt ends at the
                    // zero check below.
                    machineNumber = 0;
                    var action = await DisplayActionSheet(AppResources.SelectVendingConnect, AppResources.Cancel, null,
                        AppResources.ScanQRCode, AppResources.EnterMachineNumberTitle);

                    if (action == AppResources.Cancel)
                    {
                        machineNumber = 0;
                    }


                    if (action == AppResources.ScanQRCode)
                    {
                        try
                        {
                            IQrScanningService qrScanningService = DependencyService.Get<IQrScanningService>();
                            var result = await qrScanningService.ScanAsync(AppResources.VendingQRScanTopMessage, AppResources.QrInvitationScannerBottomText);
                            if (!String.IsNullOrEmpty(result))
                            {
                                // The QR text must be exactly 8 characters that parse to a
                                // non-zero integer. "00012345" gives 12345 and passes; "1234"
                                // fails on length, and text that fails to parse leaves 0.
                                Int32.TryParse(result, out machineNumber);

                                if (result.Length != 8 || machineNumber == 0)
                                {
                                    await DisplayAlert(AppResources.VendingQRWrongTitle, AppResources.VendingQRWrongMessage, "Ok");
                                    return;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }

                    if (action == AppResources.EnterMachineNumberTitle)
                    {
                        // The prompt allows at most 8 characters, and shorter input is rejected,
                        // so accepted input has exactly 8. Non-numeric text or all zeros leaves 0
                        // and is rejected.
                        var result = await DisplayPromptAsync(AppResources.EnterMachineNumberTitle, AppResources.EnterMachineNumberMessage, "OK", "Cancel", null, 8, Keyboard.Numeric);

                        if (!String.IsNullOrEmpty(result))
                        {
                            if (result.Length < 8)
                            {
                                await DisplayAlert(AppResources.MachineNumberTooShortTitle, AppResources.MachineNumberTooShortMessage, "Ok");
                                return;
                            }

                            Int32.TryParse(result, out machineNumber);
                            if (machineNumber == 0)
                            {
                                await DisplayAlert(AppResources.MachineNumberInvalidTitle, AppResources.MachineNumberInvalidMessage, "Ok");
                                return;
                            }
                        }
                    }

                    // Zero here means the selection was cancelled or left empty.
                    if (machineNumber == 0)
                    {
                        // Abbruch
                        return;
                    }

                    // Base data is reloaded on each tap, so the machine lookup uses current data.
                    // This path closes the hourglass with hourGlass:JustClose.
                    await Navigation.PushModalAsync(new GenericHourglass("Load Data..."), false);
                    await App.MemoryObjects.LoadVendingBaseData();

                    vendingMachine = App.MemoryObjects.vendingBaseData.VendingMachines
                        .Where(x => x.MachineNumber == machineNumber).FirstOrDefault();

                    MessagingCenter.Send(this, "hourGlass:JustClose");

                    if (vendingMachine == null)
                    {
                        await DisplayAlert(AppResources.MachineUnknownTitle,
                            String.Format(AppResources.MachineUnknownMessage, machineNumber), "Ok");
                        return;
                    }

                    // Only the TRAININGMODE purse is asked. Choosing Cancel leaves useTrainingMode
                    // unchanged, and the connection still goes ahead.
                    if (App.MemoryObjects.currentPurse.Name == "TRAININGMODE")
                    {
                        var trainingAnswer = await DisplayActionSheet(AppResources.StartInTrainingMode, AppResources.Cancel, null,
                            AppResources.Yes, AppResources.No);
                        if (trainingAnswer == AppResources.Yes)
                        {
                            useTrainingMode = true;
                            // Journal training mode starts before connecting; DisconnectVending
                            // ends it.
                            Classes.Journal.StartTrainingMode(vendingMachine);
                        }
                        if (trainingAnswer == AppResources.No)
                        {
                            useTrainingMode = false;
                        }
                    }

                    ConnectVending();
                }
            }
            else
            {
                await DisplayAlert(AppResources.ComingSoon, "", "OK");
            }
        }

        private async void VendingCancel_Tapped(object sender, EventArgs e)
        {
            // The cancel button ends a connecting or connected session through the same cleanup as
            // every other disconnect.
            await DisconnectVending();
        }
        /// <summary>
        /// Raised by BLE. All UI work is passed to the main thread. Each branch needs
        /// VendingConnectionError to be NO_ERROR, so an event carrying an error changes nothing. vm
        /// is looked up by machineNumber and supplies the machine name.
        /// </summary>
        private void BLE_VendingConnectionStateChanged(object sender, VendingConnectionStateEventArgs e)
        {
            var vm = App.MemoryObjects.vendingBaseData.VendingMachines.Where(x => x.MachineNumber == machineNumber).FirstOrDefault();
            // Shows the connecting pulse, the cancel button and the status text. The paint handler
            // draws CONNECTING in yellow regardless of the green passed here.
            if (e.VendingConnectionState == VendingConnectionStateEnum.CONNECTING && e.VendingConnectionError == VendingConnectionErrorEnum.NO_ERROR)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    VendingNotConnectedLabel.IsVisible = false;
                    SetVendingStatusCircle(Color.Green, CircleAnimationType.CONNECTING);
                    VendingCancelButton.IsVisible = true;
                    VendingStatusLabel.IsVisible = true;
                    isVendingConnecting = true;
                    VendingStatusLabel.Text = String.Format(AppResources.VendingState_CONNECT, vm.MachineName);
                
                    if (useTrainingMode)
                    {
                        VendingStatusLabel.Text = String.Format(AppResources.VendingState_CONNECT + " (TRAINING)", vm.MachineName);
                    }
                });
            }

            // CONNECTED changes only the label. The circle keeps its connecting animation until
            // SALDO_SENT.
            if (e.VendingConnectionState == VendingConnectionStateEnum.CONNECTED && e.VendingConnectionError == VendingConnectionErrorEnum.NO_ERROR)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    VendingStatusLabel.Text = String.Format(AppResources.VendingState_CONNECTED);
                    if (useTrainingMode)
                    {
                        VendingStatusLabel.Text = String.Format(AppResources.VendingState_CONNECTED + " (TRAINING)");
                    }
                });
                
            }
            // A failed connection is cleaned up first, and the alert names the machine afterwards.
            if (e.VendingConnectionState == VendingConnectionStateEnum.CONNECT_FAILED && e.VendingConnectionError == VendingConnectionErrorEnum.NO_ERROR)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await DisconnectVending();
                    await DisplayAlert(AppResources.VendingStateTitle_FAILED, String.Format(AppResources.VendingStateMessage_FAILED, vm.MachineName), "Ok");
                });
            }

            // SALDO_SENT marks the connection usable. It sets isVendingConnected, records the
            // start time, and starts a one-second timer for the elapsed-time text that stops once
            // isVendingConnected goes false. At 3725 seconds the text gets "01", "02", "05".
            if (e.VendingConnectionState == VendingConnectionStateEnum.SALDO_SENT && e.VendingConnectionError == VendingConnectionErrorEnum.NO_ERROR)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SetVendingStatusCircle(Color.Green, CircleAnimationType.CONNECTED);
                    VendingStatusLabel.IsVisible = false;
                    connectionStarted = System.DateTime.Now;
                    isVendingConnected = true;
                    VendingNotConnectedLabel.IsVisible = false;
                    VendingConnectedWithLabel.Text = vm.MachineName;
                    VendingConnectedWithLabel.IsVisible = true;
                    VendingConnectedSince.IsVisible = true;

                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        var timeSpan = System.DateTime.Now - connectionStarted;
                       
                        VendingConnectedSince.Text = String.Format(AppResources.VendingState_SALDO_SENT, (timeSpan.Hours.ToString("D2")), (timeSpan.Minutes.ToString("D2")), (timeSpan.Seconds.ToString("D2")));
                        if (useTrainingMode)
                        {
                            VendingConnectedSince.Text = String.Format(AppResources.VendingState_SALDO_SENT + " (TRAINING)", (timeSpan.Hours.ToString("D2")), (timeSpan.Minutes.ToString("D2")), (timeSpan.Seconds.ToString("D2")));
                        }
                        
                        return isVendingConnected;
                    });
                });
           }

            // A device disconnect resets the page only when fully connected. A disconnect event
            // while only connecting does not reset the UI here.
            if (e.VendingConnectionState == VendingConnectionStateEnum.DISCONNECTED && e.VendingConnectionError == VendingConnectionErrorEnum.NO_ERROR)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (isVendingConnected)
                    {
                        await DisconnectVending();
                    }
                });
            }
         }

        /// <summary>
        /// Training selections are written to the journal and shown on the training article page;
        /// no vending transaction is sent.
        /// </summary>
        private async void BLE_TrainingProductSelected(object sender, SaleCompleteEventArgs e)
        {
            Classes.Journal.TrainingSale(vendingMachine, e.Selection, (int)e.SaleAmount);
            await Navigation.PushModalAsync(new VendingArticleTraining(e.Selection, (int)e.SaleAmount, vendingMachine));
        }

        /// <summary>
        /// Works out the article and price for the machine's selection, sends one vending
        /// transaction and disconnects from the machine. Then, on the main thread, it reloads the
        /// purse, refreshes the labels and opens PaymentDone with the response, 10 and the loading
        /// flag.
        /// </summary>
        private async void Ble_SaleComplete(object sender, SaleCompleteEventArgs e)
        {
            
            PaymentDoneNotificationModel response = null;
            var lvdb = App.MemoryObjects.vendingBaseData;

            var vendingMachine = lvdb.VendingMachines.Where(x => x.MachineNumber == machineNumber).FirstOrDefault();
            bool isLoading = false;

            // The machine-reported amount is negated for loads, so 250 with isLoading becomes
            // -250.
            int amount = (int)e.SaleAmount;
            if (e.isLoading)
            {
                amount = amount * -1;
            }

            // Selection 0 is a loading. It is sent with a synthetic article: Plu "-9998", Id -98
            // and the loading name.
            if (e.Selection == 0)
            {
                isLoading = true;
                // Loading was done
                var loadingQuery = new VendingArticle();
                loadingQuery.Plu = "-9998";
                loadingQuery.Id = -98;
                loadingQuery.Name = AppResources.OT_Loading;
                
                response = await ClientServiceClient.SendVendingTransaction(vendingMachine, loadingQuery, machineNumber, e.Selection, amount, App.MemoryObjects.currentPurse.Uuid);
            }
            else
            {
                // Article for Selection (Mapping)
                var mapping = lvdb.VendingMachineArticleMappings.Where(x => x.VendingMachineId == vendingMachine.Id && x.Selection == e.Selection).FirstOrDefault();

                if (mapping == null)
                {
                    // Unallocated Mapping
                    mapping = lvdb.VendingMachineArticleMappings.Where(x => x.VendingMachineId == vendingMachine.Id && x.Selection == -1).FirstOrDefault();
                }

                // Price Mapping
                try
                {
                    // When mapping is null, reading its fields inside this query throws. The empty
                    // catch then keeps the machine-reported amount. Otherwise the machine's price
                    // mappings for the article are scanned, and each rule that matches the purse's
                    // user group, sub-user group and price list overwrites amount, so the last
                    // matching mapping in list order wins.
                    var PriceMappings = lvdb.VendingMachinePriceMappings.Where(x => x.VendingMachineId == mapping.VendingMachineId && x.VendingArticleId == mapping.VendingArticleId).ToList();
                    var purse = App.MemoryObjects.currentPurse;
                    // Three Level check List

                    foreach (var PriceMapping in PriceMappings)
                    {
                        if (PriceMapping.UserGroupId == purse.UserGroupId && 
                            PriceMapping.SubuserGroupId == null && 
                            PriceMapping.PriceListId == null)
                        {
                            // Price via UserGroup
                            amount = PriceMapping.ArticlePrice;
                        }

                        if (PriceMapping.UserGroupId == null && 
                            PriceMapping.SubuserGroupId == purse.SubUserGroupId && 
                            PriceMapping.PriceListId == null)
                        {
                            // Price via SubUserGroup
                            amount = PriceMapping.ArticlePrice;    
                        }

                        if (PriceMapping.UserGroupId == null && 
                            PriceMapping.SubuserGroupId == null && 
                            PriceMapping.PriceListId == purse.PriceListId)
                        {
                            
                            // Price via Mapping
                            amount = PriceMapping.ArticlePrice;
                        }


                        if (PriceMapping.UserGroupId == purse.UserGroupId && 
                            PriceMapping.SubuserGroupId == purse.SubUserGroupId &&
                            PriceMapping.PriceListId == null)
                        {
                            // Price via UserGroup + SubUserGroup
                            amount = PriceMapping.ArticlePrice;
                        }

                        if (PriceMapping.UserGroupId == purse.UserGroupId && 
                            PriceMapping.SubuserGroupId == purse.SubUserGroupId && 
                            PriceMapping.PriceListId == purse.PriceListId)
                        {
                            // Price via UserGroup + SubUserGroup + Mapping
                            amount = PriceMapping.ArticlePrice;
                        }

                        // Any negative resolved price marks the sale as a loading for the result
                        // page. It is checked after each mapping and stays true once set.
                        if (amount < 0)
                        {
                            isLoading = true;
                        }

                    }
                }
                catch (Exception)
                {
                    // do nothin

                }

                // Without any mapping, the sale is sent as an unknown article: Plu "-9999", Id
                // -99.
                if (mapping == null)
                {
                    var unknownArticle = new VendingArticle();
                    unknownArticle.Plu = "-9999";
                    unknownArticle.Id = -99;
                    unknownArticle.Name = AppResources.UnknownArticle;
                    response = await ClientServiceClient.SendVendingTransaction(vendingMachine, unknownArticle, machineNumber, e.Selection, amount, App.MemoryObjects.currentPurse.Uuid);
                }
                else
                {
                    VendingArticle article =
                        lvdb.VendingArticles.Where(x => x.Id == mapping.VendingArticleId).FirstOrDefault();
                    // A mapping whose article is missing from the base data sends an empty
                    // article.
                    if (article == null)
                    {
                        article = new VendingArticle();
                    }

                    response = await ClientServiceClient.SendVendingTransaction(vendingMachine, article, machineNumber, e.Selection, amount, App.MemoryObjects.currentPurse.Uuid);
                }
            }

            // The machine is disconnected after each sale, once the transaction call has returned.
            await BLE.DisconnectMaxiPlate();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await App.MemoryObjects.ReloadPurse(App.MemoryObjects.currentPurse);
                UpdateValueLabels();
                await Navigation.PushModalAsync(new PaymentDone(response, 10, isLoading), false);
            });
        }

        /// <summary>
        /// First draws a filled circle of radius 20 at the canvas centre in currentCircleColor.
        /// CONNECTING clears it and draws a yellow fill with green rings of radius 25 when the
        /// counter is above 1 and 30 when above 2. CONNECTED draws a green fill with a thick ring
        /// of radius 30 when the counter is above 1. The stored color therefore shows only in
        /// NOTCONNECTED.
        /// </summary>
        private void VendingStatusCircle_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var imageInfo = e.Info;
            var surface = e.Surface;
            var canvas = surface.Canvas;

            // Clear screen
            canvas.Clear();

            var circlePaint = new SKPaint()
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.High,
                Style = SKPaintStyle.Fill,
                Color = currentCircleColor.ToSKColor()
            };

            canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 20, circlePaint);

            if (currentCircleAnimation == CircleAnimationType.CONNECTING) 
            {
                canvas.Clear();
                var fullCirclePaint = new SKPaint()
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High,
                    Style = SKPaintStyle.Fill,
                    Color = Color.Yellow.ToSKColor()
                };
                canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 20, fullCirclePaint);
                    
                var animatePaint = new SKPaint()
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High,
                    Style = SKPaintStyle.Stroke,
                    Color = Color.Green.ToSKColor(),
                    StrokeWidth = 2
                };

                if (circleAnimationCounter > 1)
                {
                    canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 25, animatePaint);
                }

                if (circleAnimationCounter > 2)
                {
                    canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 30, animatePaint);
                }
               
            }

            if (currentCircleAnimation == CircleAnimationType.CONNECTED) 
            {
                canvas.Clear();
                var fullCirclePaint = new SKPaint()
                {
                    Style = SKPaintStyle.Fill,
                    Color = Color.Green.ToSKColor()
                };
                canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 20, fullCirclePaint);
                
                var animatePaint = new SKPaint()
                {
                    Style = SKPaintStyle.Stroke,
                    Color = Color.Green.ToSKColor(),
                    StrokeWidth = 5
                };
                if (circleAnimationCounter > 1)
                {
                    canvas.DrawCircle(imageInfo.Width / 2, imageInfo.Height / 2, 30, animatePaint);
                }
            }
        }

        /// <summary>
        /// Checks connectivity behind a checking hourglass, and on success opens the additional
        /// card info page; when offline it shows the offline alert instead.
        /// </summary>
        private async void OnImageNameTapped(object sender, EventArgs args)
        {

            
            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            var IsClientServiceReachable = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!IsClientServiceReachable)
            {
                MessagingCenter.Send(this, "hourGlass:Close");
                await ShowOfflineAlert();
                return;
            }
            MessagingCenter.Send(this, "hourGlass:Close");

            await Navigation.PushModalAsync(new AdditionalCardInfo(), false);
        }
      #endregion
    } // End Class
}
