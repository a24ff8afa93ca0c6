// Stand-in for the vendor's identity (user) service (/api/user), notification service
// (/api/notification: invitation short tokens, AGB) and security service (/securedata).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace meldaTo.Server
{
    public record RegisterRequest(string Email, string FirstName, string LastName, string Password, bool NeedEmailConfirmation, string NameIdentifier, string Source);

    public static class IdentityEndpoints
    {
        public static void Map(WebApplication app, Store s)
        {
            var u = app.MapGroup("/api/user");
            var n = app.MapGroup("/api/notification");

            u.MapPost("/connect/token", async (HttpRequest req) =>
            {
                var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
                string F(string key) => form?[key].ToString() ?? "";
                var tenant = F("tenant");
                lock (s.Gate)
                {
                    User user = null;
                    if (F("grant_type") == "password")
                    {
                        user = s.Data.Users.FirstOrDefault(x => string.Equals(x.UserName, F("username").Trim(), StringComparison.OrdinalIgnoreCase)) ?? s.UserByEmail(F("username"));
                        if (user == null || user.Password != F("password"))
                        {
                            return Results.BadRequest(new { error = "invalid_grant", error_description = "Invalid username or password" });
                        }
                    }
                    else if (F("grant_type") == "refresh_token")
                    {
                        if (!s.RefreshTokens.TryGetValue(F("refresh_token"), out var session) || session.Expires < DateTimeOffset.Now
                            || (user = s.UserById(session.UserId)) == null)
                        {
                            return Results.BadRequest(new { error = "invalid_grant", error_description = "Invalid refresh token" });
                        }
                    }
                    else
                    {
                        return Results.BadRequest(new { error = "unsupported_grant_type", error_description = "Unsupported grant type" });
                    }
                    var (access, refresh) = s.IssueTokens(user.Id, tenant == "" ? s.Data.Tenant : tenant, F("grant_type") == "refresh_token" ? F("refresh_token") : null);
                    return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = s.AccessTokenSeconds, token_type = "Bearer" });
                }
            });

            u.MapGet("/account/userinfo", (HttpContext ctx) =>
            {
                var x = ClientServiceEndpoints.Caller(ctx);
                return Results.Ok(new { Id = x.Id.ToString(), x.UserName, x.Email, x.EmailConfirmed, x.FirstName, x.LastName, x.CreatedAt });
            });

            u.MapPost("/account/register", (RegisterRequest r) =>
            {
                lock (s.Gate)
                {
                    var email = r?.Email?.Trim() ?? "";
                    var errors = new System.Collections.Generic.List<object>();
                    if (email.Length < 3 || !email.Contains('@'))
                    {
                        errors.Add(new { code = "InvalidEmail", description = $"Email '{email}' is invalid." });
                    }
                    else if (s.UserByEmail(email) != null)
                    {
                        errors.Add(new { code = "DuplicateEmail", description = $"Email '{email}' is already taken." });
                    }
                    if (string.IsNullOrEmpty(r?.Password) || r.Password.Length < 6)
                    {
                        errors.Add(new { code = "PasswordTooShort", description = "Passwords must be at least 6 characters." });
                    }
                    if (errors.Count > 0)
                    {
                        return Results.BadRequest(new { succeeded = false, errors });
                    }
                    s.Data.Users.Add(new User
                    {
                        Id = Guid.NewGuid(), UserName = email, Email = email, Password = r.Password, FirstName = r.FirstName, LastName = r.LastName,
                        EmailConfirmed = !r.NeedEmailConfirmation, CreatedAt = DateTimeOffset.Now, Source = r.Source,
                    });
                    return Results.Ok(new { succeeded = true, errors });
                }
            });

            u.MapPost("/account/resetpassword", (string email, string source) =>
            {
                lock (s.Gate)
                {
                    var known = s.UserByEmail(email) != null;
                    s.ResetPasswordRequests.Add(new ResetPasswordRequest(email, source, known, DateTimeOffset.Now));
                    return Results.Ok();
                }
            });

            // for tests and the console: the reset-password requests received so far
            u.MapGet("/account/resetpassword-requests", () =>
            {
                lock (s.Gate)
                {
                    return Results.Ok(s.ResetPasswordRequests.ToList());
                }
            });

            u.MapDelete("/account", (HttpContext ctx) =>
            {
                lock (s.Gate)
                {
                    var user = ClientServiceEndpoints.Caller(ctx);
                    s.Data.Users.Remove(user);
                    foreach (var p in s.Data.Purses.Where(p => p.UserId == user.Id))
                    {
                        p.UserId = null;
                    }
                    foreach (var tokens in new[] { s.AccessTokens, s.RefreshTokens })
                    {
                        foreach (var key in tokens.Where(t => t.Value.UserId == user.Id).Select(t => t.Key).ToList())
                        {
                            tokens.Remove(key);
                        }
                    }
                    return Results.Ok();
                }
            });

            u.MapGet("/account/externallogin", (string provider) => Results.Content(
                PaymentEndpoints.Html("Sign-in", $"<p>{PaymentEndpoints.E(provider)} sign-in is not available here. Please sign in with your e-mail and password.</p>"), "text/html"));

            n.MapGet("/ShortTokens/{token}/Valid", (string token) =>
            {
                lock (s.Gate)
                {
                    var code = ByShortToken(s, token);
                    return Results.Ok(code != null && !code.Revoked);
                }
            });

            n.MapGet("/ShortTokens/{token}/QrCode", (string token, string locale) =>
            {
                lock (s.Gate)
                {
                    var code = ByShortToken(s, token);
                    if (code == null || code.Revoked)
                    {
                        return ClientServiceEndpoints.Bad(locale != null && locale.StartsWith("de") ? "Der Token ist ungültig." : "The token is invalid.");
                    }
                    return Results.Ok(code.Code);
                }
            });

            n.MapPost("/AGB/{version:int}/Accept", (int version, string userId, string firstName, string lastName, string locale) => AcceptAgb(s, version, userId, firstName, lastName, locale));

            app.MapGet("/securedata", () =>
            {
                string json;
                lock (s.Gate)
                {
                    json = JsonSerializer.Serialize(new { Payload = s.Data.SecureData }, Store.Json);
                }
                using var aes = Aes.Create();
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("meldaTo-securedata"));
                var iv = RandomNumberGenerator.GetBytes(16);
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(json), iv);
                return Results.Text(Convert.ToBase64String(iv.Concat(cipher).ToArray()), "text/plain");
            });
        }

        private static QrCode ByShortToken(Store s, string token)
        {
            return s.Data.QrCodes.FirstOrDefault(q => q.ShortToken != null && string.Equals(q.ShortToken, token?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static IResult LatestAgb(Store s, string userId)
        {
            lock (s.Gate)
            {
                var id = Guid.TryParse(userId, out var g) ? g.ToString() : userId;
                var accepted = s.Data.AgbAcceptances.Any(a => a.UserId == id && a.Version == s.Data.Agb.Version);
                return Results.Ok(new { s.Data.Agb.Version, s.Data.Agb.HTML, AcceptedByUser = accepted });
            }
        }

        public static IResult AcceptAgb(Store s, int version, string userId, string firstName, string lastName, string locale)
        {
            lock (s.Gate)
            {
                if (version != s.Data.Agb.Version)
                {
                    return ClientServiceEndpoints.Bad($"AGB version {version} is not the current version {s.Data.Agb.Version}");
                }
                if (!Guid.TryParse(userId, out var id) || s.UserById(id) == null)
                {
                    return ClientServiceEndpoints.Bad("Unknown user");
                }
                s.Data.AgbAcceptances.Add(new AgbAcceptance(id.ToString(), version, firstName, lastName, locale));
                return Results.Ok();
            }
        }
    }

    public record AgbAcceptance(string UserId, int Version, string FirstName, string LastName, string Locale);
}
