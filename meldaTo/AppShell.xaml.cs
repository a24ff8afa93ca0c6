/*
 * Handles the Shell flyout menu items. Most handlers follow the same order: close the flyout, push
 * a modal hourglass page, check connectivity to the client service, send "hourGlass:Close" to
 * dismiss it, and then either raise the static fireAlert with the offline text or, when a current
 * purse exists, push the requested modal page. About and Settings only broadcast a MessagingCenter
 * message for a subscriber elsewhere to act on. FAQ opens an external browser and shows any
 * failure in an alert.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using meldaTo.Models;
using meldaTo.ViewModels;
using meldaTo.Views;
using ZXing.PDF417.Internal;
using meldaTo.Views.Popups;
using bradalin.RESX;
using Xamarin.Essentials;

namespace meldaTo
{
    
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Static, so subscribers outlive any single shell instance, and it is always raised with a
        /// null sender; handlers must read the message from the args rather than from the sender.
        /// </summary>
        public static event EventHandler<fireAlertEventArgs> fireAlert;
        /// <summary>
        /// Carries only the text the subscriber should display.
        /// </summary>
        public class fireAlertEventArgs : EventArgs {
            public string alertMessage { get; set; }
        }

        public AppShell()
        {
            InitializeComponent();
            
        }

        private async void LogoutMenuItem_Clicked(object sender, EventArgs e)
        {
            // Logout is delegated entirely to App.LogoutUser; the shell does no cleanup of its own
            // here.
            await App.LogoutUser();

        }

        private async void LocationList_Clicked(object sender, EventArgs e)
        {
            // The flyout is closed first so it is not left open behind the modal pages pushed
            // next.
            Shell.Current.FlyoutIsPresented = false;

            // The hourglass is pushed without animation and is never popped here; it is dismissed
            // by the "hourGlass:Close" message, so that message must be sent on both the offline
            // and the online branch.
            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            bool connectedToService = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!connectedToService) {
                // The hourglass is closed before the offline alert is raised, so the alert is not
                // shown while the hourglass is still on screen.
                MessagingCenter.Send<AppShell> (this, "hourGlass:Close");
                fireAlert?.Invoke(null,new fireAlertEventArgs() { alertMessage = AppResources.OfflineDetail });
                return;
            }
            MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
            
            // With no current purse the handler just returns without any alert, even though the
            // connection check succeeded.
            if (App.MemoryObjects.currentPurse == null)
                return;

            await Navigation.PushModalAsync(new Locations(), false);

        }

        private async void Loading_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            bool connectedToService = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!connectedToService) {
                MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
                fireAlert?.Invoke(null,new fireAlertEventArgs() { alertMessage = AppResources.OfflineDetail });
                return;
            }
            MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
            
            if (App.MemoryObjects.currentPurse == null)
                return;

            // Loading also depends on the current location: when it disallows loading, a localized
            // alert is shown and no page is pushed.
            if(!App.MemoryObjects.currentLocation.AllowLoading) {
                await DisplayAlert("Sorry", AppResources.ChargePurseNotAllowed, "Ok");
                return;
            }


            // The same web view page serves both charging and registration; only the mode differs,
            // and the purse Uuid is passed along with it.
            await Navigation.PushModalAsync(new Views.ChargePurse.PaymentServiceWebViewPage(Views.ChargePurse.WebViewMode.CHARGE_PURSE, App.MemoryObjects.currentPurse.Uuid));

        }

        private async void RegisterPaymentMethod_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            bool connectedToService = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!connectedToService) {
                MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
                fireAlert?.Invoke(null,new fireAlertEventArgs() { alertMessage = AppResources.OfflineDetail });
                return;
            }
            MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
            
            if (App.MemoryObjects.currentPurse == null)
                return;

            // Same flow as charging, but opens the page in REGISTER mode and skips the location
            // check.
            await Navigation.PushModalAsync(new Views.ChargePurse.PaymentServiceWebViewPage(Views.ChargePurse.WebViewMode.REGISTER, App.MemoryObjects.currentPurse.Uuid));

        }

        private async void Transactions_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            bool connectedToService = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!connectedToService) {
                MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
                fireAlert?.Invoke(null,new fireAlertEventArgs() { alertMessage = AppResources.OfflineDetail });
                return;
            }
            MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
            
            if (App.MemoryObjects.currentPurse == null)
                return;

            // Unlike the hourglass, this page is pushed with the default animation.
            await Navigation.PushModalAsync(new TransactionWebViewPage());

        }

        private void About_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;
            // No connectivity check is made; showing the popup is left to whichever page
            // subscribes to "ShowAboutPopup".
            MessagingCenter.Send<AppShell>(this, "ShowAboutPopup");

        }

        private void Settings_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;
            MessagingCenter.Send<AppShell>(this, "ShowSettings");
        }

        private async void RfidCards_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = false;

            await Navigation.PushModalAsync(new GenericHourglass(AppResources.CheckConnection), false);
            bool connectedToService = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!connectedToService) {
                MessagingCenter.Send<AppShell>(this, "hourGlass:Close");
                fireAlert?.Invoke(null, new fireAlertEventArgs() { alertMessage = AppResources.OfflineDetail });
                return;
            }
            MessagingCenter.Send<AppShell>(this, "hourGlass:Close");

            if (App.MemoryObjects.currentPurse == null)
                return;

            await Navigation.PushModalAsync(new RfidCardsWebViewPage());
        }

        private async void FAQ_Clicked(object sender, EventArgs e)
        {
            try
            {
             
                // The system-preferred launch mode may open the page in an in-app browser where
                // the platform supports it.
                await Browser.OpenAsync("http://www.service-provider.example/pay/faq", BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                // Any exception raised while opening the browser is caught, and its raw message is
                // shown to the user.
                await DisplayAlert("Error",ex.Message,"Ok");
                
            }
        }


    }
}
