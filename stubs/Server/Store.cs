// Stand-in for the vendor's client, identity, notification and payment services: the in-memory data
// store behind all of them, loaded from seed.json. Money is in cents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace meldaTo.Server
{
    public class Currency
    {
        public long Id { get; set; }
        public string IsoCode { get; set; }
        public string Symbol { get; set; }
        public string AlternativeSymbol { get; set; }
    }

    public class Location
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public long CurrencyId { get; set; }
        public bool AllowLoading { get; set; }
        public int FixDayClearing { get; set; }
    }

    public class PurseTemplate
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public long LocationId { get; set; }
        public long CreditLimit { get; set; }
        public int ClearingDaysLimit { get; set; }
        public long ClearingBalanceLimit { get; set; }
        public long? UserGroupId { get; set; }
        public long? SubUserGroupId { get; set; }
        public long? PriceListId { get; set; }
    }

    public class Purse
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long LocationId { get; set; }
        public long Balance { get; set; }
        public long CreditLimit { get; set; }
        public DateTimeOffset LastClearing { get; set; }
        public int ClearingDaysLimit { get; set; }
        public long ClearingBalanceLimit { get; set; }
        public string PaymentProviderRecurringToken { get; set; }
        public bool Blocked { get; set; }
        public string BlockReason { get; set; }
        public int TransCounter { get; set; }
        public long? UserGroupId { get; set; }
        public long? SubUserGroupId { get; set; }
        public long? PriceListId { get; set; }
        public Guid? UserId { get; set; }
        public string LastLocale { get; set; }
    }

    public class QrCode
    {
        public string Code { get; set; }
        public string ShortToken { get; set; }
        public Guid? PurseTemplateUuid { get; set; }
        public Guid? PurseUuid { get; set; }
        public bool Revoked { get; set; }
    }

    public class NamedItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class User
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool EmailConfirmed { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public Guid? CurrentPurseUuid { get; set; }
        public string Source { get; set; }
    }

    public class Transaction
    {
        public Guid PurseTransactionUUID { get; set; }
        public Guid PurseUUID { get; set; }
        public DateTimeOffset TransactionDate { get; set; }
        // what the purse paid: positive for payments, negative for loads and credits
        public long TotalGross { get; set; }
        public string CurrencyIsoCode { get; set; }
        public string PointOfSale { get; set; }
        public bool Cancelled { get; set; }
        public string Text { get; set; }
        public string InvoiceNumber { get; set; }
        public long BalanceNew { get; set; }
    }

    public class ExtCardNumber
    {
        public long Id { get; set; }
        public Guid PurseUUID { get; set; }
        public string CardNumber { get; set; }
        public string Description { get; set; }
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
        public int? ConnectionIdleTimeout { get; set; }
    }

    public class VendingArticle
    {
        public long Id { get; set; }
        public string Plu { get; set; }
        public string Name { get; set; }
    }

    public class ArticleMapping
    {
        public long Id { get; set; }
        public long VendingMachineId { get; set; }
        public long VendingArticleId { get; set; }
        public int Selection { get; set; }
    }

    public class PriceMapping
    {
        public long Id { get; set; }
        public long VendingMachineId { get; set; }
        public long VendingArticleId { get; set; }
        public long? UserGroupId { get; set; }
        public long? SubuserGroupId { get; set; }
        public long? PriceListId { get; set; }
        public int ArticlePrice { get; set; }
    }

    public class ProviderSettings
    {
        public long Id { get; set; }
        public long LocationId { get; set; }
        public string ProviderName { get; set; }
    }

    public class Agb
    {
        public int Version { get; set; }
        public string HTML { get; set; }
    }

    public class SecureDataEntry
    {
        public string Domain { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        public int Millis { get; set; }
    }

    public class Seed
    {
        public string Tenant { get; set; }
        public string ServiceName { get; set; }
        public string ServiceVersion { get; set; }
        public string Impressum { get; set; }
        public Agb Agb { get; set; }
        public List<Currency> Currencies { get; set; } = new();
        public List<Location> Locations { get; set; } = new();
        public List<PurseTemplate> PurseTemplates { get; set; } = new();
        public List<Purse> Purses { get; set; } = new();
        public List<QrCode> QrCodes { get; set; } = new();
        public List<NamedItem> UserGroups { get; set; } = new();
        public List<NamedItem> SubUserGroups { get; set; } = new();
        public List<NamedItem> PriceLists { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<Transaction> Transactions { get; set; } = new();
        public List<ExtCardNumber> ExternalCardNumbers { get; set; } = new();
        public List<VendingMachine> VendingMachines { get; set; } = new();
        public List<VendingArticle> VendingArticles { get; set; } = new();
        public List<ArticleMapping> VendingMachineArticleMappings { get; set; } = new();
        public List<PriceMapping> VendingMachinePriceMappings { get; set; } = new();
        public List<ProviderSettings> PaymentProviderSettings { get; set; } = new();
        public List<SecureDataEntry> SecureData { get; set; } = new();
        // kept with the data, so that an acceptance outlives a restart of the start command
        public List<AgbAcceptance> AgbAcceptances { get; set; } = new();
    }

    public record Session(Guid UserId, string Tenant, DateTimeOffset Expires);

    public record PayToken(Guid Token, Guid PurseUuid, DateTimeOffset Expires);

    public record ResetPasswordRequest(string Email, string Source, bool KnownUser, DateTimeOffset RequestedAt);

    public record Recorded(string Kind, DateTimeOffset At, object Data);

    // One lock guards everything; the handlers are short.
    public class Store
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null, PropertyNameCaseInsensitive = true };

        public readonly object Gate = new object();
        public Seed Data { get; }
        public Dictionary<string, Session> AccessTokens { get; } = new();
        public Dictionary<string, Session> RefreshTokens { get; } = new();
        public Dictionary<Guid, PayToken> PayTokens { get; } = new();
        public List<ResetPasswordRequest> ResetPasswordRequests { get; } = new();
        // journal entries, QR code redemptions, vending transactions, locale changes
        public List<Recorded> Records { get; } = new();
        public int PayTokenTtlSeconds { get; set; } = 60;
        public int AccessTokenSeconds { get; set; } = 3600;
        private long nextId = 1000;
        private int invoice = 0;

        public Store(Seed seed)
        {
            Data = seed;
        }

        public static Store Load(string path)
        {
            return new Store(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json));
        }

        // The state kept between runs of the start command (users, purses, refresh tokens), so that
        // a phone can unlock again after a restart.
        public class State
        {
            public Seed Data { get; set; }
            public Dictionary<string, Session> RefreshTokens { get; set; }
            public long NextId { get; set; }
        }

        public string StatePath { get; set; }

        public static Store Resume(string statePath, string seedPath)
        {
            if (!File.Exists(statePath))
            {
                return new Store(Load(seedPath).Data) { StatePath = statePath };
            }
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json);
            var store = new Store(state.Data) { StatePath = statePath, nextId = state.NextId };
            foreach (var entry in state.RefreshTokens)
            {
                store.RefreshTokens[entry.Key] = entry.Value;
            }
            return store;
        }

        public void Save()
        {
            lock (Gate)
            {
                File.WriteAllText(StatePath, JsonSerializer.Serialize(new State { Data = Data, RefreshTokens = RefreshTokens, NextId = nextId }, Json));
            }
        }

        public long NextId()
        {
            return ++nextId;
        }

        public Purse Purse(Guid uuid) => Data.Purses.FirstOrDefault(p => p.Uuid == uuid);

        public Location Location(long id) => Data.Locations.FirstOrDefault(l => l.Id == id);

        public Currency CurrencyOf(Purse purse) => Data.Currencies.FirstOrDefault(c => c.Id == Location(purse.LocationId)?.CurrencyId);

        public User UserById(Guid id) => Data.Users.FirstOrDefault(u => u.Id == id);

        public User UserByEmail(string email) => Data.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public void Record(string kind, object data)
        {
            Records.Add(new Recorded(kind, DateTimeOffset.Now, data));
        }

        // A new access token; a refresh token that was presented stays valid until it expires.
        public (string Access, string Refresh) IssueTokens(Guid userId, string tenant, string refresh = null)
        {
            var access = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            AccessTokens[access] = new Session(userId, tenant, DateTimeOffset.Now.AddSeconds(AccessTokenSeconds));
            if (refresh == null)
            {
                refresh = Guid.NewGuid().ToString("N");
                RefreshTokens[refresh] = new Session(userId, tenant, DateTimeOffset.Now.AddDays(30));
            }
            return (access, refresh);
        }

        // The user of a bearer token from the Authorization header, the access_token query (web sockets)
        // or, for web pages, the Authorization cookie ("Bearer <token>").
        public User Authenticate(HttpContext ctx, bool cookie)
        {
            string token = null;
            var header = ctx.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = header.Substring(7).Trim();
            }
            if (string.IsNullOrEmpty(token))
            {
                token = ctx.Request.Query["access_token"].ToString();
            }
            if (string.IsNullOrEmpty(token) && cookie)
            {
                // read the raw header: ASP.NET's cookie parser drops values with a space ("Bearer x")
                var value = ctx.Request.Headers.Cookie.ToString().Split(';').Select(c => c.Trim())
                    .FirstOrDefault(c => c.StartsWith("Authorization=", StringComparison.OrdinalIgnoreCase))?.Substring(14) ?? "";
                value = Uri.UnescapeDataString(value).Trim('"').Trim();
                token = value.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase) ? value.Substring(6).Trim() : value;
            }
            lock (Gate)
            {
                if (string.IsNullOrEmpty(token) || !AccessTokens.TryGetValue(token, out var session) || session.Expires < DateTimeOffset.Now)
                {
                    return null;
                }
                return UserById(session.UserId);
            }
        }

        // Books an amount on the purse: positive totalGross debits, negative credits. Returns the transaction.
        public Transaction Book(Purse purse, long totalGross, string pointOfSale, string text)
        {
            purse.Balance -= totalGross;
            purse.TransCounter++;
            var t = new Transaction
            {
                PurseTransactionUUID = Guid.NewGuid(),
                PurseUUID = purse.Uuid,
                TransactionDate = DateTimeOffset.Now,
                TotalGross = totalGross,
                CurrencyIsoCode = CurrencyOf(purse)?.IsoCode,
                PointOfSale = pointOfSale,
                Text = text,
                InvoiceNumber = $"INV-{DateTime.Now:yyyyMMdd}-{++invoice:D5}",
                BalanceNew = purse.Balance,
            };
            Data.Transactions.Add(t);
            return t;
        }

        // A booking's receipt, as the app's PaymentDone popup shows it; the store defaults to the purse's location.
        public object Receipt(Purse purse, Transaction t, string storeName, string terminalName) => new
        {
            PurseUUID = purse.Uuid,
            BalanceOld = t.BalanceNew + t.TotalGross,
            TotalGross = Math.Abs(t.TotalGross),
            t.BalanceNew,
            t.InvoiceNumber,
            StoreName = storeName ?? Location(purse.LocationId)?.Name,
            TerminalName = terminalName,
        };

        // Why a debit of amount is refused, or null: blocked purse, prepaid below 0, credit below -CreditLimit.
        public string RefuseDebit(Purse purse, long amount)
        {
            if (purse.Blocked)
            {
                return "Purse is blocked: " + purse.BlockReason;
            }
            if (amount > 0 && purse.Balance - amount < -purse.CreditLimit)
            {
                return purse.CreditLimit > 0 ? "Credit limit exceeded" : "Insufficient balance";
            }
            return null;
        }
    }
}
