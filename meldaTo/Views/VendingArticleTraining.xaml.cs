/*
 * Assigns a vending article to one selection slot of a vending machine, shown as a modal page. The
 * constructor stores the slot, price and machine, builds display strings and binds the page to
 * itself. OnAppearing fills the article list from the cached vending base data in
 * App.MemoryObjects and looks up the article mapped to that slot. Picking an article asks for
 * confirmation, inserts or updates the mapping through ClientServiceClient with a Journal entry,
 * reloads the cache and closes the page. A text filter narrows the list, and a prompt creates new
 * articles from "PLU:Name" input.
 */
using Microsoft.AspNetCore.SignalR.Client;
using myc_RestClients.ClientService;
using meldaTo.Classes;
using meldaTo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace meldaTo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VendingArticleTraining : ContentPage
    {
        VendingMachine machine;
        public int selection { get; set; }
        public int price { get; set; }
        public string machineName { get; set; }
        public string priceFormatted { get; set; }
        public VendingArticle assignedArticle { get; set; }
        /// <summary>
        /// Shared ItemsSource of the list view; OnAppearing and the filter handler clear and refill
        /// it in place, so the view follows without reassigning ItemsSource.
        /// </summary>
        ObservableCollection<VendingArticleListModel> vendingArticles = new ObservableCollection<VendingArticleListModel>();

        public VendingArticleTraining(int Selection, int Price, VendingMachine Machine)
        {
            selection = Selection;
            price = Price;
            machine=Machine;
            // For a machine named "Lobby" in building "A" with number 7 this gives "Lobby / A
            // (7)".
            machineName = $"{machine.MachineName} / {machine.Building} ({machine.MachineNumber})";
            priceFormatted = NumberConverting.MoneyString(price)+ " "+App.MemoryObjects.currentCurrency.Symbol;
            // Binds the page to itself so the XAML reads these properties; they raise no change
            // notification, so later changes need another RefreshUI.
            RefreshUI();
            InitializeComponent();
        }


        protected override void OnAppearing()
        {
            var vending = App.MemoryObjects.vendingBaseData;
            // A mapping is identified by machine Id plus selection number; only the first match is
            // used, and null means the slot has no article yet.
            var mapping = vending.VendingMachineArticleMappings.Where(x => x.VendingMachineId == machine.Id && x.Selection == this.selection).FirstOrDefault();

            vendingArticles.Clear();
            foreach (var item in vending.VendingArticles)
            {
                vendingArticles.Add(new VendingArticleListModel { Id = item.Id, PLU = item.Plu, Name = item.Name });
            }
            ArticleListView.ItemsSource = vendingArticles;


            if (mapping != null)
            {
                assignedArticle = vending.VendingArticles.Where(x => x.Id == mapping.VendingArticleId).FirstOrDefault();
                // assignedArticle changed after the binding context was set, so the context is
                // reset to make bindings re-read it.
                RefreshUI();
            }
        }



        private void RefreshUI()
        {
            // Clearing first matters because assigning the same object again would not make the
            // bindings re-evaluate.
            this.BindingContext = null;
            this.BindingContext = this;
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
        }

        private async void ArticleListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            string title = "";
            bool isNew = false;
            // Takes the first entry of the new selection as the article to assign.
            long currentSelectedId = (e.CurrentSelection.FirstOrDefault() as VendingArticleListModel).Id;
            var vending = App.MemoryObjects.vendingBaseData;

            VendingMachineArticleMapping mapping = vending.VendingMachineArticleMappings.Where(x => x.VendingMachineId == machine.Id && x.Selection == this.selection).FirstOrDefault();
            VendingArticle selectedArticle = vending.VendingArticles.Where(x => x.Id == currentSelectedId).FirstOrDefault();


            if (mapping == null)
            {
                title = "Artikelzuordnung speichern?";
                isNew = true;
            }
            else
            {
                title = "Artikelzuordnung überschreiben?";
                isNew = false;
            }
            // Only "Ja" saves; "Nein" or "Abbruch" skip the save, but the cache is still reloaded
            // and the page still closes.
            string action = await DisplayActionSheet(title, "Abbruch", null, "Ja", "Nein");

            if (action == "Ja")
            {
                try
                {
                    if (isNew)
                    {
                        await ClientServiceClient.InsertVendingArticleMapping(machine, selectedArticle, this.selection);
                        await Journal.AssignVendingArticle(machine, selectedArticle, this.selection);
                    }
                    else
                    {
                        var currentAssignedArticle = vending.VendingArticles.Where(x => x.Id == mapping.VendingArticleId).FirstOrDefault();
                        // The journal entry is written before the cached mapping is changed, so
                        // the old article is still known.
                        await Journal.OverwriteVendingArticleAssignment(machine, currentAssignedArticle, selectedArticle, this.selection);
                            // mapping is the object held in the cache, so its article Id is
                            // changed in place before being sent as the update.
                            mapping.VendingArticleId = selectedArticle.Id;
                            await ClientServiceClient.UpdateVendingArticleMapping(mapping);
                    }
                }
                catch (Exception ex)
                {
                    // A failed insert, update or journal write is only reported; the method then
                    // continues to reload and close.
                    await DisplayAlert(bradalin.RESX.AppResources.Exception, ex.Message, "Ok");
                }
            }

            // Reloading replaces the cached base data so later lookups see the stored mapping.
            await App.MemoryObjects.LoadVendingBaseData();
            await Navigation.PopModalAsync(false);

        }

        private void FilterTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var vending = App.MemoryObjects.vendingBaseData;
            vendingArticles.Clear();
            // Keeps articles whose name or PLU contains the typed text as a case-sensitive
            // substring; empty text keeps every article.
            var filter = vending.VendingArticles.Where(x => x.Name.Contains(e.NewTextValue) || x.Plu.Contains(e.NewTextValue)).ToList();
            foreach (var item in filter)
            {
                vendingArticles.Add(new VendingArticleListModel { Id = item.Id, PLU = item.Plu, Name = item.Name });
            }
        }

        private async void AddArticleButton_Clicked(object sender, EventArgs e)
        {

            var vending = App.MemoryObjects.vendingBaseData;

            string action = await DisplayPromptAsync("Neuen Artikel anlegen", "Bitte Artikel wie folgt eingeben: \n\n[PLU]:[Name] (e.g 123:My New Article)");
            if (action == null || action == string.Empty) { return; }
            else
            {
                if (action.Contains(':'))
                {
                    // "123:Cola" gives PLU "123" and name "Cola"; text after a second colon is
                    // dropped.
                    string[] parts = action.Split(':');
                    string plu = parts[0];
                    string name = parts[1];

                    // The duplicate check compares PLUs without regard to letter case.
                    var alreadyExists = vending.VendingArticles.Where(x => x.Plu.ToUpper() == plu.ToUpper()).FirstOrDefault();

                    if (alreadyExists != null)
                    {
                        await DisplayAlert("Existiert bereits", $"Dieser Artikel existiert bereits: {alreadyExists.Plu} - {alreadyExists.Name}", "Ok");
                        // Setting the filter text fires FilterTextbox_TextChanged, which narrows
                        // the list to the existing article.
                        FilterTextbox.Text = plu;
                    }
                    else
                    {
                        VendingArticle addedArticle = await ClientServiceClient.AddNewVendingArticle(new VendingArticle { Plu = plu, Name = name });
                        // A null result from the service ends the method with no message and no
                        // journal entry.
                        if (addedArticle != null)
                        {
                            await Journal.CreateVendingArticle(addedArticle);
                            await App.MemoryObjects.LoadVendingBaseData();
                            FilterTextbox.Text = plu;
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Da ist was Schief gelaufen!", "Bitte Artikel wie folgt eingeben: \n\n[PLU]:[Name] (e.g 123:My New Article)", "Habe verstanden!");
                }

            }
        }
    }
}
