using System;
using System.Linq;
using meldaTo.Classes;
using Xamarin.Forms;

namespace meldaTo.Views.Popups
{
    // The purse details that the dashboard's info image opens.
    public partial class AdditionalCardInfo : ContentPage
    {
        public AdditionalCardInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The three lookup lists are fetched on every appearance, and the purse's ids are resolved
        /// to names.
        /// </summary>
        protected override async void OnAppearing()
        {
            var purse = App.MemoryObjects.currentPurse;
            var userGroups = await ClientServiceClient.GetUserGroups();
            var subUserGroups = await ClientServiceClient.GetSubUserGroups();
            var priceLists = await ClientServiceClient.GetPriceLists();

            PurseUuidLabel.Text = purse.Uuid.ToString();
            CreditLineLabel.Text = NumberConverting.MoneyString(purse.CreditLimit) + " " + App.MemoryObjects.currentCurrency.Symbol;
            // "-" when no entry has the purse's id; the same holds for the other lookups and for a
            // null tenant id.
            UserGroupLabel.Text = userGroups.FirstOrDefault(g => g.Id == purse.UserGroupId)?.Name ?? "-";
            SubUserGroupLabel.Text = subUserGroups.FirstOrDefault(g => g.Id == purse.SubUserGroupId)?.Name ?? "-";
            PricelistLabel.Text = priceLists.FirstOrDefault(p => p.Id == purse.PriceListId)?.Name ?? "-";
            TenantIdLabel.Text = UserServiceClient.getTenantId() ?? "-";
        }

        private async void CloseButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
        }
    }
}
