using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using myc_RestClients.ClientService;
using Newtonsoft.Json;

namespace meldaTo.Classes
{
    // Client of the notification service: invitation short tokens and the AGB.
    public static class NotificationServiceClient
    {
        private static readonly string _url = ServiceAddress.Resolve("https://gateway.example/api/notification");
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public class GetAGBResponse
        {
            public int Version { get; set; }
            public string HTML { get; set; }
            public bool AcceptedByUser { get; set; }
        }

        public static async Task<bool> IsShortTokenValid(string shortToken)
        {
            return JsonConvert.DeserializeObject<bool>(await Send(HttpMethod.Get, $"/ShortTokens/{Uri.EscapeDataString(shortToken)}/Valid").ConfigureAwait(false));
        }

        public static async Task<string> GetQrCodeByShortToken(string shortToken, string locale)
        {
            return JsonConvert.DeserializeObject<string>(await Send(HttpMethod.Get, $"/ShortTokens/{Uri.EscapeDataString(shortToken)}/QrCode?locale={locale}").ConfigureAwait(false));
        }

        public static async Task AcceptAGB(int version, string userId, string firstName, string lastName, string locale)
        {
            await Send(HttpMethod.Post, $"/AGB/{version}/Accept?userId={userId}&firstName={Uri.EscapeDataString(firstName ?? "")}&lastName={Uri.EscapeDataString(lastName ?? "")}&locale={locale}").ConfigureAwait(false);
        }

        private static async Task<string> Send(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, _url + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", UserServiceClient.AccessToken);
            var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if ((int)response.StatusCode == 400)
            {
                throw new ApiException<BadRequestResponse>("Bad request", 400, body, null, JsonConvert.DeserializeObject<BadRequestResponse>(body), null);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(response.ReasonPhrase, (int)response.StatusCode, body, null, null);
            }
            return body;
        }
    }
}
