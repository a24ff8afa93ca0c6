/*
 * About page that binds to itself so its XAML can use two commands: one opens the Impressum page
 * as a modal, the other opens a web page in the system's preferred browser. Construction starts a
 * biometric check that decides whether the checkbox container is shown and what state the checkbox
 * starts in. Toggling the checkbox writes that state back to the first stored biometric settings
 * row.
 */
using System;
using Xamarin.Forms;
using Plugin.CurrentActivity;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using meldaTo.Classes;
using Plugin.Fingerprint.Objects;
using Xamarin.Essentials;
using meldaTo.Classes.LocalDatabase;
using System.Linq;

namespace meldaTo.Views.Popups
{
	public partial class AboutPopup : ContentPage
    {
        public System.Windows.Input.ICommand TapCommand => new Command<string>(async (string url) =>
        {
            await Navigation.PushModalAsync(new Impressum());
        });

        public System.Windows.Input.ICommand ShowAGB => new Command<string>(async (string url) =>
        {
            await Browser.OpenAsync("https://www.company.example/kontakt/agb/", BrowserLaunchMode.SystemPreferred);
        });

        public AboutPopup ()
		{
            InitializeComponent ();
            // Setting the page itself as binding context lets the XAML reach TapCommand and
            // ShowAGB; neither command uses its string parameter.
            BindingContext = this;
		    checkBiometrics();
		}

        private async void GridGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            await UiHelper.PopAllModals(false);
        }

        protected override void OnAppearing()
        {
            AppVersion.Text = "1.1.5";
        }


        private async void OnCheckBoxCheckedChanged(object sender, EventArgs e)
        {

            var entry = App.Database.GetBioItemsAsync().Result;

            // Copies the first stored row's Id and counters and replaces only the activated flag,
            // so the save updates that row; it relies on at least one row existing.
            await App.Database.SaveItemAsync(new BiometricSettings
            {
                Id = entry[0].Id,
                UserSettings_Id = entry[0].UserSettings_Id,
                NoOfBiometricsLogin = entry[0].NoOfBiometricsLogin,
                Biometric_Activated = Biometric.IsChecked,
                BiometricActivation_Answer=true
            });

        }


        async void  checkBiometrics()
        {
            if (await CrossFingerprint.Current.IsAvailableAsync(false))
            {
                var entry = App.Database.GetBioItemsAsync().Result;

                // The checkbox container is only made visible when a stored row exists, and then
                // the checkbox mirrors that row's flag.
                if (entry.Count() > 0)
                {
                    CheckBiometricVisibility.IsVisible = true;

                    Biometric.IsChecked = entry[0].Biometric_Activated;
                }
  
            }

            else
            {
                // With no available fingerprint support, only the checkbox itself is hidden.
                Biometric.IsVisible = false;
            }

        }




    }


}
