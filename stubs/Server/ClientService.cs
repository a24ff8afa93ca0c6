// Stand-in for the vendor's client service (/api/client): the mobile application's purse, invitation,
// pay token, transaction, vending and AGB calls, the CRUD calls and the service info, on the seed data.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using QRCoder;

namespace meldaTo.Server
{
    public record CreatePurseRequest(Guid UserId, string Name, string Description, List<ExtCardNumber> ExternalCardNumbers);

    public record VendingRequest(VendingMachine Machine, VendingArticle Article, int MachineNumber, int Selection, int Amount, Guid PurseUUID, string Source);

    public record JournalEntry(long Id, DateTimeOffset EventDate, int EventType, Guid? PurseUUID, Guid? UserUUID, string Title, string Message);

    public static class ClientServiceEndpoints
    {
        public static IResult Bad(string message) => Results.BadRequest(new { Message = message });

        public static User Caller(HttpContext ctx) => ctx.Items["user"] as User;

        public static void Map(WebApplication app, Store s)
        {
            var m = app.MapGroup("/api/client/MobileApplication");
            var c = app.MapGroup("/api/client");

            m.MapPost("/Purses/{uuid:guid}/LastLocale", (Guid uuid, string locale) =>
            {
                lock (s.Gate)
                {
                    var p = s.Purse(uuid);
                    if (p == null)
                    {
                        return Results.NotFound();
                    }
                    p.LastLocale = locale;
                    return Results.Ok();
                }
            });

            m.MapPost("/Purses/{uuid:guid}/DoClearingNow", (Guid uuid, bool blockPurse) => Settle(s, uuid, blockPurse, true));
            m.MapPost("/Purses/{uuid:guid}/PayoutRequest", (Guid uuid, bool blockPurse) => Settle(s, uuid, blockPurse, false));

            m.MapGet("/VendingBaseData", () =>
            {
                lock (s.Gate)
                {
                    return Results.Ok(new
                    {
                        s.Data.VendingMachines,
                        s.Data.VendingArticles,
                        s.Data.VendingMachineArticleMappings,
                        s.Data.VendingMachinePriceMappings,
                    });
                }
            });

            m.MapPost("/VendingTransactions", (VendingRequest r) =>
            {
                lock (s.Gate)
                {
                    var p = s.Purse(r.PurseUUID);
                    var machine = s.Data.VendingMachines.FirstOrDefault(v => v.MachineNumber == r.MachineNumber);
                    if (p == null || machine == null)
                    {
                        return Bad(p == null ? "Unknown purse" : "Unknown vending machine " + r.MachineNumber);
                    }
                    var refused = s.RefuseDebit(p, r.Amount);
                    if (refused != null)
                    {
                        return Bad(refused);
                    }
                    var loading = r.Amount < 0;
                    var t = s.Book(p, r.Amount, machine.MachineName, loading ? "Loading at vending machine" : $"{r.Article?.Name ?? "Article"} (selection {r.Selection})");
                    return Results.Ok(s.Receipt(p, t, machine.Building, machine.MachineName));
                }
            });

            m.MapGet("/AGB/Latest", (string userId, string locale) => IdentityEndpoints.LatestAgb(s, userId));
            m.MapPost("/AGB/{version:int}/Accept", (int version, string userId, string firstName, string lastName, string locale) => IdentityEndpoints.AcceptAgb(s, version, userId, firstName, lastName, locale));

            m.MapPost("/ResolveQRCodeToken", (string qrCode, string locale) =>
            {
                lock (s.Gate)
                {
                    var (code, reason) = Resolve(s, qrCode);
                    return Results.Ok(new
                    {
                        Valid = code != null,
                        InvalidReason = reason,
                        PurseUUID = code?.PurseUuid?.ToString(),
                        PurseTemplateUUID = code?.PurseTemplateUuid?.ToString(),
                    });
                }
            });

            m.MapPost("/RedeemQrCode", (HttpContext ctx, string qrCode, Guid userId, string source) =>
            {
                lock (s.Gate)
                {
                    var (code, reason) = Resolve(s, qrCode);
                    var user = s.UserById(userId);
                    if (code == null || user == null)
                    {
                        return Bad(reason ?? "Unknown user");
                    }
                    if (code.PurseUuid is Guid pu)
                    {
                        s.Purse(pu).UserId = userId;
                        user.CurrentPurseUuid = pu;
                    }
                    var history = new { Id = s.NextId(), QrCode = qrCode, UserId = userId, Source = source, RedeemedAt = DateTimeOffset.Now };
                    return Results.Ok(history);
                }
            });

            m.MapGet("/Purses/{uuid:guid}", (Guid uuid) => Found(s, () => s.Purse(uuid)));
            m.MapGet("/PurseTemplates/{uuid:guid}", (Guid uuid) => Found(s, () => s.Data.PurseTemplates.FirstOrDefault(t => t.Uuid == uuid)));

            m.MapPost("/PurseTemplates/{uuid:guid}/CreatePurse", (Guid uuid, CreatePurseRequest r) =>
            {
                lock (s.Gate)
                {
                    var t = s.Data.PurseTemplates.FirstOrDefault(x => x.Uuid == uuid);
                    var user = s.UserById(r.UserId);
                    if (t == null || user == null)
                    {
                        return Bad(t == null ? "Unknown purse template" : "Unknown user");
                    }
                    var p = new Purse
                    {
                        Id = s.NextId(), Uuid = Guid.NewGuid(), Name = string.IsNullOrWhiteSpace(r.Name) ? t.Name : r.Name,
                        Description = r.Description, LocationId = t.LocationId, CreditLimit = t.CreditLimit,
                        LastClearing = DateTimeOffset.Now, ClearingDaysLimit = t.ClearingDaysLimit, ClearingBalanceLimit = t.ClearingBalanceLimit,
                        UserGroupId = t.UserGroupId, SubUserGroupId = t.SubUserGroupId, PriceListId = t.PriceListId, UserId = user.Id,
                    };
                    s.Data.Purses.Add(p);
                    foreach (var card in r.ExternalCardNumbers ?? new List<ExtCardNumber>())
                    {
                        s.Data.ExternalCardNumbers.Add(new ExtCardNumber { Id = s.NextId(), PurseUUID = p.Uuid, CardNumber = card.CardNumber, Description = card.Description });
                    }
                    user.CurrentPurseUuid = p.Uuid;
                    return Results.Ok(p);
                }
            });

            m.MapPost("/Purses/{uuid:guid}/TemporaryPayToken", (Guid uuid) =>
            {
                lock (s.Gate)
                {
                    if (s.Purse(uuid) == null)
                    {
                        return Results.NotFound();
                    }
                    var token = new PayToken(Guid.NewGuid(), uuid, DateTimeOffset.Now.AddSeconds(s.PayTokenTtlSeconds));
                    s.PayTokens[token.Token] = token;
                    return Results.Ok(new { PayToken = token.Token, TtlInSeconds = s.PayTokenTtlSeconds });
                }
            });

            m.MapGet("/Users/{id:guid}/LocationsWithPurse", (HttpContext ctx, Guid id) =>
            {
                lock (s.Gate)
                {
                    if (Caller(ctx).Id != id)
                    {
                        return Results.StatusCode(403);
                    }
                    return Results.Ok(s.Data.Purses.Where(p => p.UserId == id).Select(p => new { Location = s.Location(p.LocationId), Purse = p }).ToList());
                }
            });

            m.MapGet("/Users/{id:guid}/Purse", (HttpContext ctx, Guid id, string locale) =>
            {
                lock (s.Gate)
                {
                    if (Caller(ctx).Id != id)
                    {
                        return Results.StatusCode(403);
                    }
                    var user = s.UserById(id);
                    var p = user?.CurrentPurseUuid is Guid pu ? s.Purse(pu) : null;
                    p ??= s.Data.Purses.LastOrDefault(x => x.UserId == id);
                    return p == null || p.UserId != id ? Results.NotFound() : Results.Ok(p);
                }
            });

            m.MapGet("/Purses/{uuid:guid}/Transactions", (Guid uuid, string order, int page, int itemsPerPage) => Transactions(s, uuid, order, page, itemsPerPage));
            m.MapGet("/Purses/{uuid:guid}/TransactionHeaders", (Guid uuid, string order, int page, int itemsPerPage) => Transactions(s, uuid, order, page, itemsPerPage));
            m.MapGet("/Purses/{uuid:guid}/ExternalCardNumbers", (Guid uuid) =>
            {
                lock (s.Gate)
                {
                    return s.Purse(uuid) == null ? Results.NotFound() : Results.Ok(s.Data.ExternalCardNumbers.Where(x => x.PurseUUID == uuid).ToList());
                }
            });

            // CRUD
            c.MapGet("/Currencies", () => Found(s, () => s.Data.Currencies));
            c.MapGet("/Currencies/{id:long}", (long id) => Found(s, () => s.Data.Currencies.FirstOrDefault(x => x.Id == id)));
            c.MapGet("/Locations", () => Found(s, () => s.Data.Locations));
            c.MapGet("/Locations/{id:long}", (long id) => Found(s, () => s.Location(id)));
            c.MapGet("/UserGroups", () => Found(s, () => s.Data.UserGroups));
            c.MapGet("/SubUserGroups", () => Found(s, () => s.Data.SubUserGroups));
            c.MapGet("/PriceLists", () => Found(s, () => s.Data.PriceLists));
            c.MapPut("/Purses/{id:long}", (HttpContext ctx, long id, Purse body) =>
            {
                lock (s.Gate)
                {
                    var p = s.Data.Purses.FirstOrDefault(x => x.Id == id);
                    if (p == null || p.UserId != Caller(ctx).Id)
                    {
                        return Results.NotFound();
                    }
                    // the owner may change what describes the purse, not its money or rules
                    p.Name = body.Name ?? p.Name;
                    p.Description = body.Description;
                    return Results.Ok();
                }
            });
            c.MapPost("/VendingArticles", (VendingArticle a) =>
            {
                lock (s.Gate)
                {
                    a.Id = s.NextId();
                    s.Data.VendingArticles.Add(a);
                    return Results.Ok(a);
                }
            });
            c.MapPost("/VendingMachineArticleMappings", (ArticleMapping a) =>
            {
                lock (s.Gate)
                {
                    a.Id = s.NextId();
                    s.Data.VendingMachineArticleMappings.Add(a);
                    return Results.Ok(a);
                }
            });
            c.MapPut("/VendingMachineArticleMappings/{id:long}", (long id, ArticleMapping a) =>
            {
                lock (s.Gate)
                {
                    var i = s.Data.VendingMachineArticleMappings.FindIndex(x => x.Id == id);
                    if (i < 0)
                    {
                        return Results.NotFound();
                    }
                    a.Id = id;
                    s.Data.VendingMachineArticleMappings[i] = a;
                    return Results.Ok();
                }
            });
            c.MapPost("/JournalEntries", (JournalEntry e) =>
            {
                lock (s.Gate)
                {
                    var entry = e with { Id = s.NextId() };
                    s.Record("Journal", entry);
                    return Results.Ok(entry);
                }
            });

            c.MapGet("/ClientService/ServiceInfo", () => Results.Ok(new { Name = s.Data.ServiceName, Version = s.Data.ServiceVersion }));
            c.MapGet("/ClientService/QrCode", (string value, int? width, int? height) =>
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(value ?? "", QRCodeGenerator.ECCLevel.M);
                var size = Math.Min(width ?? 300, height ?? 300);
                var ppm = Math.Max(1, size / data.ModuleMatrix.Count);
                var png = new PngByteQRCode(data).GetGraphic(ppm);
                return Results.Ok(new { QrCodeAsBase64 = "data:image/png;base64," + Convert.ToBase64String(png) });
            });
        }

        public static IResult Found(Store s, Func<object> get)
        {
            lock (s.Gate)
            {
                var value = get();
                return value == null ? Results.NotFound() : Results.Ok(value);
            }
        }

        // The invitation code named by qrCode, or why it is invalid.
        public static (QrCode, string) Resolve(Store s, string qrCode)
        {
            var parts = (qrCode ?? "").Split("##");
            if (parts.Length != 2 || parts[0].Length != 4 || !int.TryParse(parts[0], out _))
            {
                return (null, "Malformed invitation code");
            }
            if (parts[0] != s.Data.Tenant)
            {
                return (null, "The invitation code belongs to another tenant");
            }
            var code = s.Data.QrCodes.FirstOrDefault(q => q.Code == qrCode);
            if (code == null)
            {
                return (null, "Unknown invitation code");
            }
            if (code.Revoked)
            {
                return (null, "The invitation code is no longer valid");
            }
            return (code, null);
        }

        private static IResult Settle(Store s, Guid uuid, bool blockPurse, bool clearing)
        {
            lock (s.Gate)
            {
                var p = s.Purse(uuid);
                if (p == null)
                {
                    return Results.NotFound();
                }
                if (clearing && p.Balance < 0 && p.PaymentProviderRecurringToken == null)
                {
                    return Bad("No payment method registered for the clearing");
                }
                if (p.Balance != 0)
                {
                    // clearing collects the debt (a credit), a payout pays the balance out (a debit)
                    s.Book(p, p.Balance, "Payment provider", clearing ? "Clearing" : "Payout");
                }
                if (clearing)
                {
                    p.LastClearing = DateTimeOffset.Now;
                }
                if (blockPurse)
                {
                    p.Blocked = true;
                    p.BlockReason = clearing ? "Closed after clearing" : "Closed after payout";
                }
                return Results.Ok();
            }
        }

        private static IResult Transactions(Store s, Guid uuid, string order, int page, int itemsPerPage)
        {
            lock (s.Gate)
            {
                if (s.Purse(uuid) == null)
                {
                    return Results.NotFound();
                }
                var all = s.Data.Transactions.Where(t => t.PurseUUID == uuid).OrderBy(t => t.TransactionDate).ToList();
                if (!"asc".Equals(order, StringComparison.OrdinalIgnoreCase))
                {
                    all.Reverse();
                }
                itemsPerPage = itemsPerPage <= 0 ? 20 : itemsPerPage;
                var pages = (all.Count + itemsPerPage - 1) / itemsPerPage;
                return Results.Ok(new { TotalPageCount = pages, Transactions = all.Skip(Math.Max(0, page) * itemsPerPage).Take(itemsPerPage).ToList() });
            }
        }
    }
}
