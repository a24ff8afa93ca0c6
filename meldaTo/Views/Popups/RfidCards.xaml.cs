/*
 * Shows the RFID card numbers and descriptions linked to the app's current purse. Each time the
 * page appears, OnAppearing creates a fresh list, LoadItems fills it from the service and makes
 * the page its own binding context, and OnDisappearing empties the list again.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using meldaTo.ViewModels;
using meldaTo.Classes;
using bradalin.RESX;

namespace meldaTo.Views.Popups
{
    public partial class RfidCards : ContentPage
    {
        public ObservableCollection<RfidCardsListViewModel> RfidCardList { get; private set; }

        public RfidCards()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            // A new list on each appearance stops cards from earlier visits showing twice.
            RfidCardList = new ObservableCollection<RfidCardsListViewModel>();
            await LoadItems();
        }

        protected override void OnDisappearing()
        {
            RfidCardList = new ObservableCollection<RfidCardsListViewModel>();
            this.BindingContext = this;
        }

        private async Task LoadItems()
        {
            Stopwatch sw = Stopwatch.StartNew();

            var items = await ClientServiceClient.GetExternalCardNumbersByPurse(App.MemoryObjects.currentPurse.Uuid);
            // A null result leaves the list empty, but it is still logged and bound.
            if (items != null)
            {
                foreach (var item in items)
                {
                    RfidCardList.Add(new RfidCardsListViewModel
                    {
                        CardNumber = item.CardNumber,
                        Description = item.Description
                    });
                }
            }

            sw.Stop();

            // Logs the fetch time and card count, e.g. "{120 ms} RfidCards: 3".
            App.ConsoleLog("[RfidCardPopup]", "{" + sw.ElapsedMilliseconds.ToString() + " ms} RfidCards: " + RfidCardList.Count.ToString());

            this.BindingContext = this;
        }

        private void AddRfidCardButton_Clicked(object sender, EventArgs e)
        {
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            // Closes this modal page with animation without awaiting it.
            Navigation.PopModalAsync(true);
        }

        private void RfidCardListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
        }

    }
}
