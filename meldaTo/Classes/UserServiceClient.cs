/*
 * A token request posts a form to the token endpoint and adds the stored tenant id when there is
 * one. On success it keeps both tokens and pushes the access token into every service client's
 * HttpClient. The other account calls use the same HttpClient, so they need a prior password or
 * refresh grant. The tenant id lives in the Forms application properties and persists across
 * starts once SavePropertiesAsync has run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using meldaTo.Models.RestModels.UserService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace meldaTo.Classes
{
    // Client of the identity (user) service: tokens by password and refresh-token grants with the
    // tenant, user details, register, reset password, delete account. It hands the bearer token
    // to the client and payment service clients.
    public static class UserServiceClient
    {
        /// <summary>
        /// Resolved once, when the class is first used, so a MELDATO_SERVER_URL set later has no
        /// effect here.
        /// </summary>
        public static readonly string currentBaseUrl = ServiceAddress.Resolve("https://gw2.vendor.example/api/user");
        /// <summary>
        /// The one HttpClient for this service. Its default Authorization header is replaced on
        /// every successful grant.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Null until the first successful grant.
        /// </summary>
        public static string AccessToken { get; private set; }
        public static string RefreshToken { get; private set; }

        public static async Task AuthenticateWithIdentityServer(string username, string password)
        {
            // A null username or password is sent as an empty field instead of failing the form.
            await RequestToken(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = username ?? "",
                ["password"] = password ?? "",
            });
        }

        public static async Task RefreshAccessToken(string refreshToken)
        {
            // An explicit token wins. A null one falls back to the last refresh token kept here,
            // then to an empty field.
            await RequestToken(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken ?? RefreshToken ?? "",
            });
        }

        private static async Task RequestToken(Dictionary<string, string> form)
        {
            // The tenant field is added only when a tenant is stored; otherwise the form carries
            // just the grant fields.
            var tenant = getTenantId();
            if (tenant != null)
            {
                form["tenant"] = tenant;
            }

            var response = await httpClient.PostAsync(currentBaseUrl + "/connect/token", new FormUrlEncodedContent(form)).ConfigureAwait(false);
            // The body is parsed before the status check, so an error answer's error_description
            // becomes the exception message, with the HTTP reason phrase as fallback.
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception((string)answer["error_description"] ?? response.ReasonPhrase);
            }

            // Both tokens are overwritten together. An answer without refresh_token leaves
            // RefreshToken null.
            AccessToken = (string)answer["access_token"];
            RefreshToken = (string)answer["refresh_token"];
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            // All service clients share one access token, so each gets the new token after every
            // refresh.
            ClientServiceClient.SetBearerToken(AccessToken);
            PaymentServiceClient.SetBearerToken(AccessToken);
            NotificationServiceClient.SetBearerToken(AccessToken);
        }

        public static async Task<string> AuthenticateWithIdentityServerByGoogle()
        {
            // Google sign-in happens in the identity server's web page; the app gets no token back here.
            await Browser.OpenAsync(currentBaseUrl + "/account/externallogin?provider=Google", BrowserLaunchMode.SystemPreferred);
            return null;
        }

        public static async Task<UserModel> GetUserDetails()
        {
            // GetStringAsync throws on a non-success status. On success the user is also cached in
            // App.MemoryObjects, which must exist by then.
            var json = await httpClient.GetStringAsync(currentBaseUrl + "/account/userinfo").ConfigureAwait(false);
            var user = JsonConvert.DeserializeObject<UserModel>(json);
            App.MemoryObjects.userDetails = user;
            return user;
        }

        public static async Task<RegisterResponse> RegisterUser(RegisterModel model)
        {
            var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(currentBaseUrl + "/account/register", content).ConfigureAwait(false);
            // The body is read as RegisterResponse whatever the status, so callers decide from
            // succeeded and errors.
            return JsonConvert.DeserializeObject<RegisterResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public static async Task ResetPassword(string email, string source)
        {
            var url = $"{currentBaseUrl}/account/resetpassword?email={Uri.EscapeDataString(email)}&source={Uri.EscapeDataString(source)}";
            // The answer is not read, so only a transport failure reaches the caller.
            await httpClient.PostAsync(url, null).ConfigureAwait(false);
        }

        public static async Task<bool> DeleteUserAccount()
        {
            var response = await httpClient.DeleteAsync(currentBaseUrl + "/account").ConfigureAwait(false);
            // True only for a 2xx answer.
            return response.IsSuccessStatusCode;
        }

        public static string getTenantId()
        {
            // A stored value that is not a string reads as null, the same as no value.
            return Application.Current.Properties.TryGetValue("TenantId", out var tenant) ? tenant as string : null;
        }

        public static async Task SetTenantId(string tenant)
        {
            Application.Current.Properties["TenantId"] = tenant;
            // SavePropertiesAsync writes the properties to storage, so the tenant survives a
            // restart.
            await Application.Current.SavePropertiesAsync();
        }
    }
}
