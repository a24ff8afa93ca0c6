/*
 * Shows the current user's locations, each with its purse balance and currency symbol, in a modal
 * page. Each appearance starts a fresh list, fetches the user's locations and all currencies from
 * ClientServiceClient, builds one row per location, and only then binds the page to itself.
 * Tapping a row stores that location and purse in App.MemoryObjects, goes to the dashboard and
 * closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using meldaTo.Classes;
using meldaTo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views.Popups
{    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Locations : ContentPage
    {
        /// <summary>
        /// Kept after loading so a tapped row index can be mapped back to its location and purse.
        /// </summary>
        public System.Collections.Generic.ICollection<myc_RestClients.ClientService.GetLocationsWithPurseReponse> userLocationPurses { get; set; } 
        public System.Collections.ObjectModel.ObservableCollection<LocationListViewModel> LocationList { get; private set; } 

        public Locations()
        {
            InitializeComponent();
        }        
        protected override async void OnAppearing() 
        {
            // A new collection on each appearance keeps rows from piling up when the page is shown
            // again.
            LocationList = new System.Collections.ObjectModel.ObservableCollection<LocationListViewModel>();
            await this.LoadItems();
        }
        protected override void OnDisappearing()
        {
            LocationList = new System.Collections.ObjectModel.ObservableCollection<LocationListViewModel>();
            BindingContext = null;
        }
        
        private async Task LoadItems()
        {
        
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Both service calls must finish before any row is built, since every row needs its
            // currency symbol.
            userLocationPurses = await ClientServiceClient.GetLocationsByUserId(App.currentUser.UserService_UserId);
            System.Collections.Generic.ICollection<myc_RestClients.ClientService.Currency> currencies = await ClientServiceClient.GetCurrencies();
            
            if (userLocationPurses != null)
            {
                foreach (myc_RestClients.ClientService.GetLocationsWithPurseReponse locPurse in userLocationPurses)
                {
                    // If no currency matches, the symbol is null and the concatenation below
                    // leaves just the balance plus a trailing space.
                    string CurrencySymbol = currencies.Where(x => x.Id == locPurse.Location.CurrencyId).FirstOrDefault()?.Symbol;

                    LocationList.Add(new LocationListViewModel { LocationName = locPurse.Location.Name,
                                                                      PurseBalance = NumberConverting.MoneyString(locPurse.Purse.Balance) + " " + CurrencySymbol});
                }
            }
            sw.Stop();            
            App.ConsoleLog("[LocationPopup]", "{" + sw.ElapsedMilliseconds.ToString() + " ms} locations: " + LocationList.Count.ToString());
            // The binding is set only after the list is filled, so the view reads the finished
            // rows.
            this.BindingContext = this;
        }
        private void AddLocationButton_Clicked(object sender, EventArgs e)
        {
            // The flag is set before navigating so the dashboard can find it in the shared
            // payload.
            App.TempStaticVariables.DashboardPayload.AddLocation = true;
            Shell.Current.GoToAsync("dashboard");
            Navigation.PopModalAsync(true);
        }

        private void CancelButton_Clicked(System.Object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync(true);
        }

        private void LocationListView_ItemTappedAsync(object sender, ItemTappedEventArgs e)
        {   
            // Rows were added in the same order as userLocationPurses, so the row index selects
            // the matching entry.
            myc_RestClients.ClientService.GetLocationsWithPurseReponse tappedItem = userLocationPurses.ElementAt(e.ItemIndex);

            // set currentLocation and currentPurse
            App.MemoryObjects.currentLocation = tappedItem.Location;
            App.MemoryObjects.currentPurse = tappedItem.Purse;
            
            Shell.Current.GoToAsync("dashboard");
            Navigation.PopModalAsync(true);
        }

    }
}
