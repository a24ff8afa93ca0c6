/*
 * Collects sign-up details on a modal page and sends them to UserServiceClient.RegisterUser,
 * showing an alert for each validation or server error. The constructor can prefill email and
 * names from a RegisterModel and keep its NameIdentifier for the later request. A successful
 * registration stores the email in StaticValues and closes the modal. Two eye toggles switch
 * password masking on the two password entries.
 */
using meldaTo.Classes;
using meldaTo.CustomControls;
using meldaTo.Models.RestModels.UserService;
using bradalin.RESX;
using System;
using Xamarin.Forms;

namespace meldaTo.Views
{
    public partial class RegisterPage : ContentPage
    {
        /// <summary>
        /// Stays null unless the constructor receives a model with a NameIdentifier; it is sent
        /// unchanged with the registration request.
        /// </summary>
        private string nameIdentifier;
        /// <summary>
        /// True while the password entry shows plain text; it is always the inverse of
        /// PasswordEntry.IsPassword.
        /// </summary>
        bool isPasswordVisible = false;
        bool isConfirmPasswordVisible = false;

        /// <summary>
        /// Both arguments may be null: a null model leaves the entries empty, and a null title
        /// keeps the label text set in XAML.
        /// </summary>
        public RegisterPage(RegisterModel model, string title)
        {
            InitializeComponent();

            if (model != null)
            {
                EmailEntry.Text = model.Email;
                FirstNameEntry.Text = model.FirstName;
                LastNameEntry.Text = model.LastName;

                if (model.NameIdentifier != null)
                {
                    nameIdentifier = model.NameIdentifier;
                }
            }

            if (title != null)
            {
                TitleLabel.Text = title;
            }
        }

        private async void RegisterButton_Clicked(object sender, EventArgs e)
        {
            string email = EmailEntry.Text;
            string password = PasswordEntry.Text;
            string confirmPassword = ConfirmPasswordEntry.Text;
            string firstName = FirstNameEntry.Text;
            string lastName = LastNameEntry.Text;
            bool shouldReturn = false;

            // The three checks run one after another rather than stopping at the first failure, so
            // one tap can raise several alerts; for example, password "abc" with an empty
            // confirmation shows the confirmation alert and then the mismatch alert.
            if (String.IsNullOrEmpty(password))
            {
                await DisplayAlert(AppResources.Password, AppResources.PasswordCanNotBeEmpty, "Ok");
                shouldReturn = true;
            }

            if (String.IsNullOrEmpty(confirmPassword))
            {
                await DisplayAlert(AppResources.Password, AppResources.YouNeedToConfirmYourPassword, "Ok");
                shouldReturn = true;
            }

            if (password != confirmPassword)
            {
                await DisplayAlert(AppResources.Password, AppResources.PasswordAndPasswordConfirmationAreNotEqual, "Ok");
                shouldReturn = true;
            }

            // Any failed check clears both password fields and refocuses the first one, so the
            // user retypes the pair from scratch.
            if (shouldReturn)
            {
                PasswordEntry.Text = "";
                ConfirmPasswordEntry.Text = "";
                PasswordEntry.Focus();
                return;
            }

            try
            {
                // NeedEmailConfirmation is always requested, and this first attempt also sets
                // Source.
                var response = await UserServiceClient.RegisterUser
                (
                    new RegisterModel
                    {
                        Email = email,
                        FirstName = firstName,
                        LastName = lastName,
                        Password = password,
                        NeedEmailConfirmation = true,
                        NameIdentifier = nameIdentifier,
                        Source = "easypay"
                    }
                );

                if (!response.succeeded)
                {
                    var message = "";

                    // Each error description is followed by two line breaks, so errors "A" and "B"
                    // become "A", blank line, "B", blank line in a single alert.
                    foreach (var item in response.errors)
                    {
                        message = message + item.description + Environment.NewLine + Environment.NewLine;
                    }

                    await DisplayAlert("Errors", message, "Ok");
                    PasswordEntry.Text = "";
                    ConfirmPasswordEntry.Text = "";
                    PasswordEntry.Focus();
                    // Returning here skips storing the email and leaves the page open for another
                    // attempt.
                    return;
                }

                else
                {
                    await DisplayAlert(AppResources.Success, AppResources.UserSuccessfullyCreated, "Ok");
                }
            }

            catch (Exception)
            {
                // If the first call throws, the same request is sent again without Source; only an
                // exception from this second call reaches the user as an alert.
                try
                {
                    var response = await UserServiceClient.RegisterUser
                    (
                        new RegisterModel
                        {
                            Email = email,
                            FirstName = firstName,
                            LastName = lastName,
                            Password = password,
                            NeedEmailConfirmation = true,
                            NameIdentifier = nameIdentifier
                        }
                    );


                    if (!response.succeeded)
                    {
                        var message = "";

                        foreach (var item in response.errors)
                        {
                            message = message + item.description + Environment.NewLine + Environment.NewLine;
                        }

                        await DisplayAlert("Errors", message, "Ok");
                        PasswordEntry.Text = "";
                        ConfirmPasswordEntry.Text = "";
                        PasswordEntry.Focus();
                        return;
                    }

                    else
                    {
                        await DisplayAlert(AppResources.Success, AppResources.UserSuccessfullyCreated, "Ok");
                    }
                }
                catch (Exception ex)
                {
                    // Shows only the exception message, then leaves the page open without storing
                    // the email.
                    await DisplayAlert(AppResources.Exception, ex.Message, "Ok");
                    return;
                }
            }

            // Reached only after one of the two attempts succeeds; the stored email is read
            // elsewhere through StaticValues once this modal closes.
            StaticValues.RegisterUserEmailAdress = email;
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Closes the modal without sending anything or storing an email.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Each tap flips the flag and the masking together, so the first tap reveals the password
        /// and the next tap hides it again.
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

        /// <summary>
        /// Works the same way as the password toggle but uses its own flag, so the two entries can
        /// be shown or masked independently.
        /// </summary>
        private void ShowConfirmPasswordGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (!isConfirmPasswordVisible)
            {
                isConfirmPasswordVisible = true;
                ConfirmPasswordEntry.IsPassword = false;
            }
            else
            {
                isConfirmPasswordVisible = false;
                ConfirmPasswordEntry.IsPassword = true;
            }
        }
    }
}
