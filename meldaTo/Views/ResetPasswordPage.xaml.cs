/*
 * Modal page that prefills an email and sends a password-reset request for it on Reset, then hides
 * the input layout and shows the message layout; Cancel pops the modal.
 */
using bradalin.RESX;
using meldaTo.Classes;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordPage : ContentPage
    {
        public bool ShowMessage;

        public ResetPasswordPage(string email)
        {
            InitializeComponent();
            EmailEntry.Text = email;
            MessageLayout.IsVisible = false;
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void ResetButton_Clicked(object sender, EventArgs e)
        {
            // A null or empty email sends no request and keeps the input layout visible.
            if (string.IsNullOrEmpty(EmailEntry.Text)) return;

            UserServiceClient.ResetPassword(EmailEntry.Text, "gardatro");

            InputLayout.IsVisible = false;
            MessageLayout.IsVisible = true;
        }
    }
}
