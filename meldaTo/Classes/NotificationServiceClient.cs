/*
 * A static client of the notification service. It has one shared HttpClient, whose bearer header
 * UserServiceClient sets after each token grant. A private subclass of the client service REST
 * base sends each route through that client. Routes and query strings are built here.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using myc_RestClients.ClientService;

namespace meldaTo.Classes
{
    // Client of the notification service: invitation short tokens and the AGB.
    public static class NotificationServiceClient
    {
        /// <summary>
        /// Shared by every call here. The token travels in its default Authorization header, so
        /// calls made before the first grant carry none.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly RestClient client = new RestClient();

        public class GetAGBResponse
        {
            public int Version { get; set; }
            public string HTML { get; set; }
            public bool AcceptedByUser { get; set; }
        }

        public static void SetBearerToken(string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public static Task<bool> IsShortTokenValid(string shortToken)
        {
            return client.Call<bool>(HttpMethod.Get, $"ShortTokens/{Uri.EscapeDataString(shortToken)}/Valid");
        }

        public static Task<string> GetQrCodeByShortToken(string shortToken, string locale)
        {
            return client.Call<string>(HttpMethod.Get, $"ShortTokens/{Uri.EscapeDataString(shortToken)}/QrCode?locale={locale}");
        }

        public static async Task AcceptAGB(int version, string userId, string firstName, string lastName, string locale)
        {
            await client.Call<object>(HttpMethod.Post, $"AGB/{version}/Accept?userId={userId}&firstName={Uri.EscapeDataString(firstName ?? "")}&lastName={Uri.EscapeDataString(lastName ?? "")}&locale={locale}").ConfigureAwait(false);
        }

        // The client service's REST client on the notification service's routes.
        private sealed class RestClient : ClientServiceRestClientBase
        {
            /// <summary>
            /// The base constructor passes this URL through ServiceAddress.Resolve and trims any
            /// trailing slash.
            /// </summary>
            public RestClient() : base("https://gateway.example/api/notification", httpClient)
            {
            }

            /// <summary>
            /// Exposes the protected Send to the static methods, so a non-2xx answer reaches
            /// callers as ApiException.
            /// </summary>
            public Task<T> Call<T>(HttpMethod method, string route) => Send<T>(method, route);
        }
    }
}
