using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace meldaTo.ViewModels
{
    // One row of the RfidCards popup; the page fills it from ClientServiceClient.GetExternalCardNumbersByPurse.
    public class RfidCardsListViewModel
    {
        /// <summary>
        /// Card number as shown in the popup row.
        /// </summary>
        public string CardNumber { get; set; }
        public string Description { get; set; }
    }

    // One row of TransactionList; the page fills it from ClientServiceClient.GetTransactionsHeaderOnly.
    public class TransactionsListViewModel
    {
        public Guid TransactionUUID { get; set; }
        /// <summary>
        /// Preformatted total; TotalNiceColor is the colour the row draws it in.
        /// </summary>
        public string TotalNice { get; set; }
        public Color TotalNiceColor { get; set; }
        public string Currency { get; set; }
        public string TransDate { get; set; }
        public string DayOfWeek { get; set; }
        public string TransTime { get; set; }
        public string PointOfSale { get; set; }
    }

    // One row of the Locations popup; the page fills it from ClientServiceClient.GetLocationsByUserId.
    public class LocationListViewModel
    {
        public string LocationName { get; set; }
        public string PurseBalance { get; set; }
    }

    // AboutPage's binding context (the Xamarin.Forms template's).
    public class AboutViewModel
    {
        public AboutViewModel()
        {
            // Command runs the async lambda without awaiting it, so the page never sees the result
            // of OpenAsync.
            OpenWebCommand = new Command(async () => await Browser.OpenAsync("https://aka.ms/xamarin-quickstart"));
        }

        /// <summary>
        /// Title the page binds to unless a caller sets it.
        /// </summary>
        public string Title { get; set; } = "About";

        public ICommand OpenWebCommand { get; }
    }
}
