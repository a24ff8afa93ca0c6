/*
 * Settings popup that shows a biometric-login checkbox only when a fingerprint sensor is
 * available, saves its state into the first stored biometric settings record, and deletes the user
 * account. Deletion asks for confirmation, shows an hourglass modal, and settles the purse first:
 * a payout for a prepaid positive balance, or clearing for a negative credit balance. It then
 * calls the delete service. The hourglass is closed through the "hourGlass:Close" message before
 * any modal is popped.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace meldaTo.Views.Popups
{
public partial class SettingsPage : ContentPage
{
	public SettingsPage()
	{
		InitializeComponent ();

        // XAML bindings resolve against this page's own members.
        BindingContext = this;

        // Not awaited, so the constructor returns before the checkbox visibility and state are
        // set.
        checkBiometrics();
    }

	

    private async void GridGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        await Classes.UiHelper.PopAllModals(false);
        return;
    }

    private async void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        var settings = App.Database.GetBioItemsAsync().Result;

        // Keeps the first record's identity and login counter, replaces only the activation flag
        // and records that the activation question was answered.
        await App.Database.SaveItemAsync(new Classes.LocalDatabase.BiometricSettings
        {
            Id = settings[0].Id,
            UserSettings_Id = settings[0].UserSettings_Id,
            NoOfBiometricsLogin = settings[0].NoOfBiometricsLogin,
            Biometric_Activated = Biometric.IsChecked,
            BiometricActivation_Answer = true
        }) ;
    }

    

    private async void checkBiometrics() {


        if (await Plugin.Fingerprint.CrossFingerprint.Current.IsAvailableAsync(false))
        {
            var settings = App.Database.GetBioItemsAsync().Result;

            // With a sensor but no stored record, the checkbox keeps whatever visibility the XAML
            // gives it.
            if (settings.Count() > 0)
            {
                Biometric.IsVisible = true;
                // Changing IsChecked here raises CheckedChanged, which saves the record again with
                // the same value.
                Biometric.IsChecked = settings[0].Biometric_Activated;
            }
        }
        else
        {
            this.Biometric.IsVisible = false;
        }

    }

    private async void DeleteUserAccountButton_Clicked(object sender, EventArgs e) {

        var answer = await this.DisplayAlert(bradalin.RESX.AppResources.DeleteUserAccountMessage, "", bradalin.RESX.AppResources.Yes, bradalin.RESX.AppResources.No);



        if (answer) {

            // Not awaited; this hourglass is later dismissed via the "hourGlass:Close" message and
            // a modal pop.
            this.Navigation.PushModalAsync(new GenericHourglass(bradalin.RESX.AppResources.DeleteUserAccount + " ..."),false);

            if (App.MemoryObjects.currentPurse != null)
            {

                // Prepaid purse with money left, e.g. CreditLimit 0 and Balance 12, gets a payout
                // before deletion.
                if (App.MemoryObjects.currentPurse.CreditLimit == 0 && App.MemoryObjects.currentPurse.Balance > 0)
                {
                    await this.DisplayAlert(bradalin.RESX.AppResources.PayoutTitle, bradalin.RESX.AppResources.PayoutPrePayMessage, "OK");
                    var exception = await Classes.ClientServiceClient.PayoutRequest(true);
                    // An empty string means success; any other text is shown as the error and
                    // deletion stops.
                    if (exception != "")
                    {
                        MessagingCenter.Send(this, "hourGlass:Close");
                        await this.DisplayAlert(bradalin.RESX.AppResources.Exception, bradalin.RESX.AppResources.PayoutException + "\n\nException: " + exception, "OK");
                        await this.Navigation.PopModalAsync();
                        return;
                    }
                }


                // Credit purse that owes money, e.g. CreditLimit 50 and Balance -20, is cleared
                // before deletion.
                if (App.MemoryObjects.currentPurse.CreditLimit > 0 && App.MemoryObjects.currentPurse.Balance < 0)
                {
                    await this.DisplayAlert(bradalin.RESX.AppResources.PayoutTitle, bradalin.RESX.AppResources.PayoutPostPayMessage, "OK");
                    var exception = await Classes.ClientServiceClient.DoClearingNow(true);
                    if (exception != "")
                    {
                        MessagingCenter.Send(this, "hourGlass:Close");
                        await this.DisplayAlert(bradalin.RESX.AppResources.Exception, bradalin.RESX.AppResources.DoClearingNowException + "\n\nException: " + exception, "OK");
                        await this.Navigation.PopModalAsync();
                        return;
                    }
                }

            }
           

            var result = await Classes.UserServiceClient.DeleteUserAccount();

            // On false, control falls through to close the hourglass without any message.
            if (result)
            {
                await App.PostDeleteUserAccount();
            }
        }

        // Also reached when the user declines; the pop below discards any exception it throws.
        MessagingCenter.Send(this, "hourGlass:Close");
        try
        {
            await this.Navigation.PopModalAsync();
        }
        catch (Exception ex) { }
    }
}
}
