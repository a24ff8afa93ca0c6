using System;

namespace meldaTo.Models
{
    // A payment's result, shown by the PaymentDone popup: from a vending sale or from the
    // point of sale hub's "PaymentDone" message (JSON). Money in cents.
    public class PaymentDoneNotificationModel
    {
        public Guid PurseUUID { get; set; }
        public long BalanceOld { get; set; }
        public long TotalGross { get; set; }
        public long BalanceNew { get; set; }
        public string InvoiceNumber { get; set; }
        public string StoreName { get; set; }
        public string TerminalName { get; set; }
    }

    // The payment hub's "PurseSuccessfulCharged" message (JSON).
    public class PurseChargeNotification
    {
        public Guid PurseUUID { get; set; }
        public long Amount { get; set; }
        public long BalanceNew { get; set; }
    }

    /// <summary>
    /// Built by Journal.AddJournalEntry. UserUUID and PurseUUID stay null when the caller gives
    /// none, and are sent as null.
    /// </summary>
    public class JournalRequestModel
    {
        public int EventType { get; set; }
        public Guid? UserUUID { get; set; }
        public Guid? PurseUUID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    // One row of VendingArticleTraining's article list.
    public class VendingArticleListModel
    {
        /// <summary>
        /// The row keeps the article's Id so a choice can be traced back to the VendingArticle.
        /// </summary>
        public long Id { get; set; }
        public string PLU { get; set; }
        public string Name { get; set; }
    }
}
