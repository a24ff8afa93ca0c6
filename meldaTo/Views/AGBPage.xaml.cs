/*
 * Shows the terms HTML passed in by the caller in a web view. When the user accepts, it records
 * acceptance of that terms version for the current user and then closes the modal page.
 */
using System;
using meldaTo.Classes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using bradalin.RESX;

namespace meldaTo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AGBPage : ContentPage
    {
        Classes.NotificationServiceClient.GetAGBResponse AGB { get; set; }
        public AGBPage(Classes.NotificationServiceClient.GetAGBResponse agb)
        {
            AGB = agb;
            InitializeComponent();

            AGBWebView.Source = new HtmlWebViewSource() { Html = agb.HTML };
        }
        async void AcceptButton_Clicked(object sender, EventArgs e)
        {
            await NotificationServiceClient.AcceptAGB(AGB.Version, App.currentUser.UserService_UserId,
                App.currentUser.UserService_FirstName, App.currentUser.UserService_LastName, "en");
            // Reloads the latest terms after accepting and before the page is popped, so the
            // in-memory copy is refreshed before control returns.
            await App.MemoryObjects.LoadLatestAGB(App.currentUser.UserService_UserId);
            await Navigation.PopModalAsync();
        }
    }
}
