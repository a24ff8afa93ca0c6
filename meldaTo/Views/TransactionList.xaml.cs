/*
 * Shows a paged list of transactions by fetching page headers from the client service and
 * appending them, as display rows, to an observable collection that the page binds to itself.
 * OnAppearing starts a fresh collection and loads page 0; ListView_ItemAppearing requests the next
 * page once the last row scrolls into view; OnDisappearing drops the collection and the binding.
 * The page counters and the loading flag are shared between these paths.
 */
using meldaTo.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace meldaTo.Views
{
    public partial class TransactionList : ContentPage
    {
        public ObservableCollection<TransactionsListViewModel> ViewTransactions { get; private set; }
        /// <summary>
        /// Index of the most recently loaded page, so the next request is lastPage + 1.
        /// </summary>
        private int lastPage = 0;
        /// <summary>
        /// Total page count reported by the service on each load, used as the upper bound for
        /// further requests.
        /// </summary>
        private int maxPage = 0;
        /// <summary>
        /// Set while an ItemAppearing-triggered load is running, so repeated appearance events for
        /// the same last row don't start overlapping loads.
        /// </summary>
        private bool isLoadingItems = false;

        /// <summary>
        /// Keys are the English names that DayOfWeek.ToString() returns, so every lookup below
        /// finds its entry.
        /// </summary>
        private readonly Dictionary<string, string> GermanDayOfWeek = new Dictionary<string, string>
        {
              { "Monday", "Montag" },
              { "Tuesday", "Dienstag" },
              { "Wednesday", "Mittwoch" },
              { "Thursday", "Donnerstag" },
              { "Friday", "Freitag" },
              { "Saturday", "Samstag" },
              { "Sunday","Sonntag"},
        };
        
        public TransactionList()
        {
            InitializeComponent();
        }
        
        protected async override void OnAppearing()
        {
           
            // A new collection on each appearance means rows from an earlier visit are never shown
            // twice.
            ViewTransactions = new ObservableCollection<TransactionsListViewModel>();
            await LoadItems();
        }

        protected override void OnDisappearing()
        {
            ViewTransactions = new ObservableCollection<TransactionsListViewModel>();
            BindingContext = null;
        }

        private async Task LoadItems(int page = 0, int pageCount = 20)
        {
            var sw = Stopwatch.StartNew();
            var transactionsPage = await Classes.ClientServiceClient.GetTransactionsHeaderOnly(page, pageCount);
            maxPage = transactionsPage.TotalPageCount;
            if (transactionsPage.Transactions != null)
            {
                foreach (var transaction in transactionsPage.Transactions)
                {
                    Color totalTextColor = Color.Black;
                    // Cancelled transactions are shown in green and all others in red, so the
                    // initial black is always overwritten.
                    if (transaction.Cancelled == true)
                    {
                        totalTextColor = Color.Green;
                    }
                    else
                    {
                        totalTextColor = Color.Red;
                    }

                    string dayOfWeek = transaction.TransactionDate.DayOfWeek.ToString();
                    string currentLocale = App.GetCurrentDeviceLocale();
                    if (currentLocale == "de")
                    {
                        dayOfWeek = GermanDayOfWeek[dayOfWeek];
                    }

                    ViewTransactions.Add(new TransactionsListViewModel
                    {
                        TransactionUUID = transaction.PurseTransactionUUID,
                        TotalNice = Classes.NumberConverting.MoneyString(transaction.TotalGross),
                        Currency = transaction.CurrencyIsoCode,
                        TotalNiceColor = totalTextColor,
                        TransDate = transaction.TransactionDate.DateTime.ToShortDateString(),
                        DayOfWeek = dayOfWeek,
                        TransTime = transaction.TransactionDate.DateTime.ToLongTimeString() + bradalin.RESX.AppResources.OClock,
                        PointOfSale = transaction.PointOfSale
                    });
                }
            }
            lastPage = page;
            sw.Stop();

            App.ConsoleLog("[TransactionList]", "{" + sw.ElapsedMilliseconds.ToString()
                                                + " ms} lastPage: " + lastPage.ToString() + " listViewCount: "
                                                + ViewTransactions.Count.ToString());
            // Re-applying the binding after each load lets the list pick up the collection created
            // in OnAppearing, since BindingContext was cleared in OnDisappearing.
            BindingContext = this;
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
        }

        async void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // load more data
            TransactionsListViewModel lastItem = ViewTransactions.LastOrDefault();
            if (e.Item == lastItem)
            {
                // For example, with maxPage 3 and lastPage 2, page 3 is still requested; once
                // lastPage reaches 3, no further loads happen.
                if (lastPage + 1 <= maxPage && !isLoadingItems)
                {
                    isLoadingItems = true;
                    await LoadItems(lastPage + 1);
                    isLoadingItems = false;
                }
            }
        }
    }
}
