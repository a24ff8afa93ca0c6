/*
 * The client service's JSON shapes, read and written by Newtonsoft under their C# property names.
 * Purse money is long cents, while the vending prices and amounts are int. A purse points to a
 * location and a location to a currency. Vending base data joins machines and articles by id
 * through mapping lists, and a price mapping may also name a user group, sub user group or price
 * list.
 */
using System;
using System.Collections.Generic;

namespace myc_RestClients.ClientService
{
    // The client service's models, with the properties the app reads and sets.
    // Money is in cents (long); ids are long, UUIDs Guid.

    public class BadRequestResponse
    {
        /// <summary>
        /// Send fills this from a non-blank 400 body and throws it inside
        /// ApiException&lt;BadRequestResponse&gt;.
        /// </summary>
        public string Message { get; set; }
    }

    public class Purse
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// MemoryObjects.SetPurse loads the location with this id, then that location's currency.
        /// </summary>
        public long LocationId { get; set; }
        /// <summary>
        /// In cents of the location's currency; for example, 1250 means 12.50.
        /// </summary>
        public long Balance { get; set; }
        public long CreditLimit { get; set; }
        public DateTimeOffset LastClearing { get; set; }
        public int ClearingDaysLimit { get; set; }
        public long ClearingBalanceLimit { get; set; }
        public string PaymentProviderRecurringToken { get; set; }
        public bool Blocked { get; set; }
        public string BlockReason { get; set; }
        public int TransCounter { get; set; }
        /// <summary>
        /// Null when no group is set. VendingMachinePriceMapping carries the same three optional
        /// ids.
        /// </summary>
        public long? UserGroupId { get; set; }
        public long? SubUserGroupId { get; set; }
        public long? PriceListId { get; set; }
    }

    public class PurseTemplate
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public long LocationId { get; set; }
    }

    public class Location
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// SetPurse compares this with the cached currency's Id to decide whether to fetch a new
        /// Currency.
        /// </summary>
        public long CurrencyId { get; set; }
        public bool AllowLoading { get; set; }
        public int FixDayClearing { get; set; }
    }

    public class Currency
    {
        public long Id { get; set; }
        public string IsoCode { get; set; }
        public string Symbol { get; set; }
        public string AlternativeSymbol { get; set; }
    }

    public class UserGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class SubUserGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class PriceList
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One element of the list answer, pairing a location with the user's purse there.
    /// </summary>
    public class GetLocationsWithPurseReponse
    {
        public Location Location { get; set; }
        public Purse Purse { get; set; }
    }

    public class ExternalCardNumber
    {
        public string CardNumber { get; set; }
        public string Description { get; set; }
    }

    public class PurseExtCardNumber
    {
        public long Id { get; set; }
        public Guid PurseUUID { get; set; }
        public string CardNumber { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The body for creating a purse from a template; the template UUID goes in the route, not
    /// here.
    /// </summary>
    public class CreatePurseByTemplateRequest
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ICollection<ExternalCardNumber> ExternalCardNumbers { get; set; }
    }

    /// <summary>
    /// Unlike the Guid fields elsewhere, the UUIDs here arrive as strings.
    /// </summary>
    public class ResolveQRCodeTokenResponse
    {
        public bool Valid { get; set; }
        public string InvalidReason { get; set; }
        public string PurseUUID { get; set; }
        public string PurseTemplateUUID { get; set; }
    }

    public class ConnectQRCodesRedeemHistory
    {
        public long Id { get; set; }
        public string QrCode { get; set; }
        public Guid UserId { get; set; }
        public string Source { get; set; }
        public DateTimeOffset RedeemedAt { get; set; }
    }

    // GET ClientService/ServiceInfo; Version is "major.minor.patch".
    public class ServiceInfoModel
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class CreateTemporaryPayTokenResponse
    {
        public Guid PayToken { get; set; }
        public int TtlInSeconds { get; set; }
    }

    public class QrCodeResponseModel
    {
        // "data:image/png;base64,<base64>"; the app takes the part after the comma.
        public string QrCodeAsBase64 { get; set; }
    }

    public class PurseTransactionHeader
    {
        public Guid PurseTransactionUUID { get; set; }
        public DateTimeOffset TransactionDate { get; set; }
        public long TotalGross { get; set; }
        public string CurrencyIsoCode { get; set; }
        public string PointOfSale { get; set; }
        public bool Cancelled { get; set; }
    }

    public class PurseTransactionJustHeaderResponse
    {
        /// <summary>
        /// The number of pages at the itemsPerPage the request asked for.
        /// </summary>
        public int TotalPageCount { get; set; }
        public ICollection<PurseTransactionHeader> Transactions { get; set; }
    }

    /// <summary>
    /// Adds no members, so the complete and header-only routes deserialise to the same shape.
    /// </summary>
    public class GetPurseTransactionsCompleteResponse : PurseTransactionJustHeaderResponse
    {
    }

    public class JournalEntry
    {
        public long Id { get; set; }
        public DateTimeOffset EventDate { get; set; }
        public int EventType { get; set; }
        public Guid? PurseUUID { get; set; }
        public Guid? UserUUID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public class VendingMachine
    {
        public long Id { get; set; }
        public int MachineNumber { get; set; }
        public string MachineName { get; set; }
        public string Building { get; set; }
        public string EvisBleIdentifier { get; set; }
        public string BleMacAddress { get; set; }
        public string EvisCommunicationKeyHexString { get; set; }
        /// <summary>
        /// Nullable, so an answer without a timeout reads as null.
        /// </summary>
        public int? ConnectionIdleTimeout { get; set; }
    }

    public class VendingArticle
    {
        public long Id { get; set; }
        public string Plu { get; set; }
        public string Name { get; set; }
    }

    public class VendingMachineArticleMapping
    {
        public long Id { get; set; }
        public long VendingMachineId { get; set; }
        public long VendingArticleId { get; set; }
        /// <summary>
        /// Together with VendingMachineId, this ties a machine's selection number to a
        /// VendingArticleId.
        /// </summary>
        public int Selection { get; set; }
    }

    public class VendingMachinePriceMapping
    {
        public long Id { get; set; }
        public long VendingMachineId { get; set; }
        public long VendingArticleId { get; set; }
        public long? UserGroupId { get; set; }
        public long? SubuserGroupId { get; set; }
        public long? PriceListId { get; set; }
        /// <summary>
        /// Cents as int, unlike long purse money; int.MaxValue, 2147483647, is about 21.47 million
        /// currency units.
        /// </summary>
        public int ArticlePrice { get; set; }
    }

    /// <summary>
    /// GET MobileApplication/VendingBaseData returns all four lists in one answer, and
    /// MemoryObjects keeps it in vendingBaseData.
    /// </summary>
    public class VendingBaseDataResponse
    {
        public ICollection<VendingMachine> VendingMachines { get; set; }
        public ICollection<VendingArticle> VendingArticles { get; set; }
        public ICollection<VendingMachineArticleMapping> VendingMachineArticleMappings { get; set; }
        public ICollection<VendingMachinePriceMapping> VendingMachinePriceMappings { get; set; }
    }

    public class VendingTransaction
    {
        public long Id { get; set; }
        public Guid PurseUUID { get; set; }
        public int MachineNumber { get; set; }
        public int Selection { get; set; }
        /// <summary>
        /// Cents as int, like the mapping prices.
        /// </summary>
        public int Amount { get; set; }
    }

    public class VendingSendTransactionRequest
    {
        /// <summary>
        /// The full machine and article objects are serialised into the POST body alongside their
        /// numbers.
        /// </summary>
        public VendingMachine Machine { get; set; }
        public VendingArticle Article { get; set; }
        public int MachineNumber { get; set; }
        public int Selection { get; set; }
        // cents; negative for a loading (credit) at the machine
        public int Amount { get; set; }
        public Guid PurseUUID { get; set; }
        public string Source { get; set; }
    }
}
