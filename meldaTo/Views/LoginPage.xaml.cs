/*
 * Code-behind for the login screen, which signs a user in with email and password or with Google
 * and then replaces the main page with the app shell. The constructor and OnAppearing prefill the
 * email field from the saved "LastUsername" property or a just-registered address, then fill the
 * password from stored credentials for that email. Both login handlers authenticate through
 * UserServiceClient and fetch the user details. Then they look the user id up in the local
 * database: a known user is updated and sent on, while a new user is first taken to a PIN creation
 * page. The local user row is saved only once that page sends its "CreatePincode" message. The
 * page handles App's alert and success events only while it is visible.
 */
using bradalin.RESX;
using meldaTo.Classes;
using meldaTo.Classes.LocalDatabase;
using meldaTo.Models.RestModels.UserService;
using System;
using Xamarin.Forms;

namespace meldaTo.Views
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Whether the password is shown as plain text; it starts false, so the first tap in
        /// ShowPasswordGestureRecognizer_Tapped unmasks it.
        /// </summary>
        private bool isPasswordVisible;

        public LoginPage()
        {
            // Must run first, because it creates EmailEntry, PasswordEntry and the other named
            // controls used below.
            InitializeComponent();
            // try to get last username used
            if (Application.Current.Properties.ContainsKey("LastUsername"))
            {
                // Written by LoginButton_Clicked on every attempt, so the email is already known
                // and focus goes straight to the password.
                EmailEntry.Text = (string)Application.Current.Properties["LastUsername"];
                PasswordEntry.Focus();
            }
            else
            {
                EmailEntry.Focus();
            }

            // Waits on the asynchronous query only to log how many UserSettings rows exist.
            var userSettings = App.Database.GetItemsAsync().Result;
            App.ConsoleLog("[APP]", $"SQLite DB UserSettings count: {userSettings.Count.ToString()}");

            App.fireAlert += App_fireAlert;
            App.fireSuccess += App_fireSuccess;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Each pair removes and then re-adds one handler, so repeated appearances leave one
            // handler per event; the first -= removes the one added in the constructor.
            PasswordEntry.TextChanged -= PasswordEntry_TextChanged;
            PasswordEntry.TextChanged += PasswordEntry_TextChanged;
            App.fireAlert -= App_fireAlert;
            App.fireAlert += App_fireAlert;
            App.fireSuccess -= App_fireSuccess;
            App.fireSuccess += App_fireSuccess;

            // Username is most recently created
            if(!String.IsNullOrEmpty(StaticValues.RegisterUserEmailAdress))
            {
                // Runs after the constructor's prefill, so an address from registration takes the
                // place of the last-used username.
                EmailEntry.Text = StaticValues.RegisterUserEmailAdress;
                PasswordEntry.Focus();
            }

            // Get password for username in from sqllite
            if (!string.IsNullOrEmpty(EmailEntry.Text))
            {
                // Try to get stored user credentials
                var credential = await App.UserCredentialsContext.GetItemAsync(EmailEntry.Text);
                // A stored password for this email is filled in and the show-password icon is
                // disabled; PasswordEntry_TextChanged enables it again only once the field is
                // emptied.
                if (credential != null)
                {
                    ShowPasswordIcon.IsEnabled = false;
                    PasswordEntry.Text = credential.Password;
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Removed here and re-added in OnAppearing, so alerts raised while another page covers
            // this one are not shown from here.
            App.fireAlert -= App_fireAlert;
            App.fireSuccess -= App_fireSuccess;
        }

        private void App_fireAlert(object sender, App.fireAlertEventArgs e)
        {
            DisplayAlert(AppResources.Exception, e.alertMessage, "Ok");
        }

        private void App_fireSuccess(object sender, App.fireAlertEventArgs e)
        {
            DisplayAlert(AppResources.Success, e.alertMessage, "Ok");

        }

        private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a fully cleared field re-enables the icon; partial edits of a filled-in stored
            // password keep it disabled.
            if (e.NewTextValue == "")
            {
                ShowPasswordIcon.IsEnabled = true;
            }
        }

        /// <summary>
        /// Swaps the login button for the activity indicator while a sign-in runs; called with no
        /// argument, it restores the button.
        /// </summary>
        private void LoginActivity(bool isBusy = false)
        {
            if (isBusy == true)
            {
                LoginButton.IsVisible = false;
                LoginActivityIndicator.IsVisible = true;
            }
            else
            {
                LoginButton.IsVisible = true;
                LoginActivityIndicator.IsVisible = false;

            }
        }

        private async void LoginButton_Clicked(object sender, System.EventArgs e)
        {
            LoginActivity(isBusy: true);

            string username = EmailEntry.Text;
            string password = PasswordEntry.Text;
            // Saved before authenticating, so the username is remembered even when sign-in fails,
            // and the constructor prefills it next time.
            Application.Current.Properties["LastUsername"] = username;
            await Application.Current.SavePropertiesAsync();

            UserModel user;
            // Any exception from authentication or from fetching details shows its message, clears
            // the password and restores the button; nothing is stored locally on that path.
            try
            {
                await UserServiceClient.AuthenticateWithIdentityServer(username, password);
                user = await UserServiceClient.GetUserDetails();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Authentication", ex.Message, "Ok");
                PasswordEntry.Text = "";
                LoginActivity(isBusy: false);
                return;
            }

            // Store user credentials in local database to enable biometric authentication
            var userCredentials = new UserCredentials()
            {
                Username = username,
                Password = password,
            };

            // OnAppearing later looks these credentials up by the email field's text, which is
            // this same username.
            await App.UserCredentialsContext.SaveItemAsync(userCredentials);

            // Check if user already exist in sqllite
            var tmpUser = await App.Database.GetItemAsync(user.Id.ToString());
            if (tmpUser == null)
            {
                // The subscription must exist before the PIN page is pushed below, since the local
                // row is only written when that page sends "CreatePincode" with the chosen PIN.
                MessagingCenter.Subscribe<UserPinCodePage, string>(this, "CreatePincode", async (messageSender, pinString) =>
                {
                    // store user information in local database
                    await App.Database.SaveItemAsync(
                        new Classes.LocalDatabase.UserSettings
                        {
                            UserService_CreatedAt = user.CreatedAt.LocalDateTime,
                            UserService_Email = user.Email,
                            UserService_EmailConfirmed = user.EmailConfirmed,
                            UserService_FirstName = user.FirstName,
                            UserService_LastName = user.LastName,
                            UserService_UserId = user.Id.ToString(),
                            UserService_Username = user.UserName,
                            UnlockPin = pinString,
                            LastLogin = DateTime.Now.ToLocalTime(),
                            LoggedIn = true,
                            RefreshToken = UserServiceClient.RefreshToken
                        });

                    // App.currentUser is set from a fresh query by user id, not from the object
                    // passed to SaveItemAsync.
                    App.currentUser = await App.Database.GetItemAsync(user.Id.ToString());

                    // Unsubscribing inside the handler makes this subscription act once.
                    MessagingCenter.Unsubscribe<UserPinCodePage, string>(this, "CreatePincode");

                    LoginActivity(isBusy: false);
                    // The new AppShell becomes MainPage first, so Shell.Current in the next line
                    // refers to it when navigating to the absolute route "//main".
                    Application.Current.MainPage = new AppShell();
                    await Shell.Current.GoToAsync("//main");
                });

                // The login button stays hidden until the PIN handler calls LoginActivity(false).
                await Navigation.PushModalAsync(new UserPinCodePage(UserPinCodePage.UserPinCodePageMode.CREATE_PINCODE));
            }
            else
            {
                // Known user: the existing row is marked logged in and given the refresh token
                // from this sign-in, then saved before leaving the page; the activity indicator is
                // not reset because the page is replaced.
                App.currentUser = tmpUser;
                App.currentUser.LoggedIn = true;
                App.currentUser.RefreshToken = UserServiceClient.RefreshToken;
                await App.Database.SaveItemAsync(App.currentUser);

                Application.Current.MainPage = new AppShell();
                await Shell.Current.GoToAsync("//main");
            }
        }

        private async void CreateNewUserLink_Tapped(object sender, System.EventArgs e)
        {
            // check if server is Online (is alive)
            var isServerAlive = await App.MemoryObjects.CheckClientServiceConnectivity();
            // When the server check fails, an alert is shown and the registration page is not
            // opened.
            if (!isServerAlive)
            {
                await DisplayAlert(AppResources.Exception, AppResources.OfflineDetail, "Ok");
                return;
            }

            await Navigation.PushModalAsync(new RegisterPage(null, null));
        }

        private async void ResetPasswordLink_Tapped(object sender, System.EventArgs e)
        {
            // check if server is Online (is alive)
            var isServerAlive = await App.MemoryObjects.CheckClientServiceConnectivity();
            if (!isServerAlive)
            {
                await DisplayAlert(AppResources.Exception, AppResources.OfflineDetail, "Ok");
                return;
            }

            // Passes the current email text, which may be null or empty if the field was never
            // filled.
            await Navigation.PushModalAsync(new ResetPasswordPage(EmailEntry.Text));
        }

        private async void GoogleLoginButton_Clicked(object sender, EventArgs e)
        {
            // check if server is Online (is alive)
            var isServerAlive = await App.MemoryObjects.CheckClientServiceConnectivity();
            // Unlike LoginButton_Clicked, this path checks connectivity first and saves neither
            // "LastUsername" nor credentials for the password prefill.
            if (!isServerAlive)
            {
                await DisplayAlert(AppResources.Exception, AppResources.OfflineDetail, "Ok");
                return;
            }

            LoginActivity(isBusy: true);

            // trigger sign-in from web page
            UserModel user;
            try
            {
                var token = await UserServiceClient.AuthenticateWithIdentityServerByGoogle();
                // A null token ends the attempt with no alert; the button is restored and the
                // password cleared.
                if (token == null)
                {
                    PasswordEntry.Text = "";
                    LoginActivity(isBusy: false);
                    return;
                }

                // get user details
                user = await UserServiceClient.GetUserDetails();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Authentication", ex.Message, "Ok");
                PasswordEntry.Text = "";
                LoginActivity(isBusy: false);
                return;
            }

            // Check if user already exist in sqllite
            var tmpUser = await App.Database.GetItemAsync(user.Id.ToString());

            // From here the handling matches LoginButton_Clicked: a new user goes through PIN
            // creation before the row is saved, and an existing user is updated at once.
            if (tmpUser == null)
            {
                MessagingCenter.Subscribe<UserPinCodePage, string>(this, "CreatePincode", async (messageSender, pinString) =>
                {
                    // store user information in local database
                    await App.Database.SaveItemAsync(
                        new Classes.LocalDatabase.UserSettings
                        {
                            UserService_CreatedAt = user.CreatedAt.LocalDateTime,
                            UserService_Email = user.Email,
                            UserService_EmailConfirmed = user.EmailConfirmed,
                            UserService_FirstName = user.FirstName,
                            UserService_LastName = user.LastName,
                            UserService_UserId = user.Id.ToString(),
                            UserService_Username = user.UserName,
                            UnlockPin = pinString,
                            LastLogin = DateTime.Now.ToLocalTime(),
                            RefreshToken = UserServiceClient.RefreshToken,
                            LoggedIn = true
                        });

                    App.currentUser = await App.Database.GetItemAsync(user.Id.ToString());

                    MessagingCenter.Unsubscribe<UserPinCodePage, string>(this, "CreatePincode");

                    LoginActivity(isBusy: false);
                    Application.Current.MainPage = new AppShell();
                    await Shell.Current.GoToAsync("//main");
                });

                await Navigation.PushModalAsync(new UserPinCodePage(UserPinCodePage.UserPinCodePageMode.CREATE_PINCODE));
            }
            else
            {
                App.currentUser = tmpUser;
                App.currentUser.LoggedIn = true;
                App.currentUser.RefreshToken = UserServiceClient.RefreshToken;
                await App.Database.SaveItemAsync(App.currentUser);

                Application.Current.MainPage = new AppShell();
                await Shell.Current.GoToAsync("//main");
            }
        }

        /// <summary>
        /// Each tap flips the flag and sets IsPassword to its opposite, so the two always stay in
        /// step.
        /// </summary>
        private void ShowPasswordGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (!isPasswordVisible)
            {
                isPasswordVisible = true;
                PasswordEntry.IsPassword = false;
            }
            else
            {
                isPasswordVisible = false;
                PasswordEntry.IsPassword = true;
            }
        }
    }
}
