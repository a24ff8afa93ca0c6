// Stand-in for the vendor's payment service (/api/payment, the payment provider's pages), its web pages
// (transactions, RFID cards, Impressum) and the other parties: the cashier's point of sale and the
// payment provider's completion calls, which only a test (or the console) makes.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace meldaTo.Server
{
    public static class PaymentEndpoints
    {
        public static string E(string text) => WebUtility.HtmlEncode(text ?? "");

        public static string Html(string title, string body) =>
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body><h1>{E(title)}</h1>{body}</body></html>";

        public static string Money(long cents, Currency c) => (cents < 0 ? "-" : "") + $"{Math.Abs(cents) / 100},{Math.Abs(cents) % 100:D2} {c?.Symbol}";

        public static void Map(WebApplication app, Store s)
        {
            var pos = app.Services.GetRequiredService<IHubContext<PosHub>>();
            var pay = app.Services.GetRequiredService<IHubContext<PaymentHub>>();

            app.MapGet("/api/payment/PaymentProviderSettings/ByLocation/{locationId:long}", (long locationId) =>
                ClientServiceEndpoints.Found(s, () => s.Data.PaymentProviderSettings.FirstOrDefault(p => p.LocationId == locationId)));

            // Web pages: need the Authorization cookie and a purse of that user.
            app.MapGet("/user/razorpages/listtransactions", (HttpContext ctx, Guid purseUUID, string locale) => Page(s, ctx, purseUUID, p =>
            {
                var c = s.CurrencyOf(p);
                var rows = new StringBuilder();
                foreach (var t in s.Data.Transactions.Where(t => t.PurseUUID == p.Uuid).OrderByDescending(t => t.TransactionDate))
                {
                    rows.Append($"<tr><td>{t.TransactionDate:yyyy-MM-dd HH:mm}</td><td>{E(t.PointOfSale)}</td><td>{E(t.Text)}</td><td>{E(Money(-t.TotalGross, c))}</td><td>{E(t.InvoiceNumber)}</td></tr>");
                }
                var table = rows.Length == 0 ? "<p>No transactions.</p>" : $"<table><tr><th>Date</th><th>Point of sale</th><th>Text</th><th>Amount</th><th>Invoice</th></tr>{rows}</table>";
                return Html("Transactions", $"<p>{E(p.Name)}: balance {E(Money(p.Balance, c))}</p>{table}");
            }));

            app.MapGet("/client/RazorPages/ListRfidCards", (HttpContext ctx, Guid purseUUID, string locale) => Page(s, ctx, purseUUID, p =>
            {
                var cards = s.Data.ExternalCardNumbers.Where(x => x.PurseUUID == p.Uuid).Select(x => $"<li>{E(x.CardNumber)} {E(x.Description)}</li>").ToList();
                return Html("RFID cards", cards.Count == 0 ? "<p>No RFID cards.</p>" : $"<ul>{string.Concat(cards)}</ul>");
            }));

            app.MapGet("/notification/razorpages/Impressum", (HttpContext ctx) => Page(s, ctx, null, p => Html("Impressum", s.Data.Impressum)));

            // The payment provider's pages: nothing here completes a payment.
            app.MapGet("/payment/chargepurse", (HttpContext ctx, Guid purseUUID, string locale) => Page(s, ctx, purseUUID, p =>
            {
                var loc = s.Location(p.LocationId);
                var state = loc?.AllowLoading == true ? "<p>Payment pending: not paid.</p>" : "<p>This location does not allow loading the purse.</p>";
                return Html("Charge purse", $"<p>{E(loc?.Name)}: {E(p.Name)}, balance {E(Money(p.Balance, s.CurrencyOf(p)))}</p>{state}");
            }));

            app.MapGet("/payment/registration", (HttpContext ctx, Guid purseUUID, string locale) => Page(s, ctx, purseUUID, p =>
            {
                var state = p.PaymentProviderRecurringToken == null ? "Payment method registration pending: not registered." : "A payment method is registered.";
                return Html("Register payment method", $"<p>{E(s.Location(p.LocationId)?.Name)}: {E(p.Name)}</p><p>{state}</p>");
            }));

            // The cashier's point of sale: pays amount (cents) with a temporary pay token.
            app.MapPost("/pos/pay", async (Guid payToken, long amount, string storeName, string terminalName) =>
            {
                string json;
                lock (s.Gate)
                {
                    if (!s.PayTokens.TryGetValue(payToken, out var token) || token.Expires < DateTimeOffset.Now)
                    {
                        return ClientServiceEndpoints.Bad(token == null ? "Unknown pay token" : "The pay token has expired");
                    }
                    var p = s.Purse(token.PurseUuid);
                    var refused = amount <= 0 ? "Amount must be positive" : s.RefuseDebit(p, amount);
                    if (refused != null)
                    {
                        return ClientServiceEndpoints.Bad(refused);
                    }
                    s.PayTokens.Remove(payToken);
                    var t = s.Book(p, amount, terminalName ?? "POS", "Payment at " + (storeName ?? "the cashier"));
                    json = JsonSerializer.Serialize(s.Receipt(p, t, storeName, terminalName ?? "POS"), Store.Json);
                }
                await pos.Clients.All.SendAsync("TemporaryPaymentTokenUsed", payToken.ToString());
                await pos.Clients.All.SendAsync("PaymentDone", json);
                return Results.Text(json, "application/json");
            });

            // The payment provider's completions (a test's own calls).
            app.MapPost("/payment/provider/complete-charge", async (Guid purseUUID, long amount) =>
            {
                string json;
                lock (s.Gate)
                {
                    var p = s.Purse(purseUUID);
                    if (p == null || amount <= 0 || s.Location(p.LocationId)?.AllowLoading != true)
                    {
                        return ClientServiceEndpoints.Bad(p == null ? "Unknown purse" : amount <= 0 ? "Amount must be positive" : "The location does not allow loading");
                    }
                    s.Book(p, -amount, "Payment provider", "Charge");
                    json = JsonSerializer.Serialize(new { PurseUUID = p.Uuid, Amount = amount, BalanceNew = p.Balance }, Store.Json);
                }
                await pay.Clients.All.SendAsync("PurseSuccessfulCharged", json);
                return Results.Text(json, "application/json");
            });

            app.MapPost("/payment/provider/complete-registration", async (Guid purseUUID) =>
            {
                string token;
                lock (s.Gate)
                {
                    var p = s.Purse(purseUUID);
                    if (p == null)
                    {
                        return ClientServiceEndpoints.Bad("Unknown purse");
                    }
                    token = p.PaymentProviderRecurringToken = "pm_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                }
                await pay.Clients.All.SendAsync("PaymentMethodRegistered", purseUUID.ToString());
                return Results.Ok(new { PurseUUID = purseUUID, PaymentProviderRecurringToken = token });
            });
        }

        // A page for the cookie's user (401 without), about one of the user's purses when purseUuid is set.
        private static IResult Page(Store s, HttpContext ctx, Guid? purseUuid, Func<Purse, string> render)
        {
            var user = s.Authenticate(ctx, true);
            if (user == null)
            {
                return Results.Content(Html("Unauthorized", "<p>Please sign in.</p>"), "text/html", null, 401);
            }
            lock (s.Gate)
            {
                Purse p = null;
                if (purseUuid != null)
                {
                    p = s.Purse(purseUuid.Value);
                    if (p == null || p.UserId != user.Id)
                    {
                        return Results.Content(Html("Not found", "<p>No such purse.</p>"), "text/html", null, 404);
                    }
                }
                return Results.Content(render(p), "text/html");
            }
        }
    }
}
