using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace myc_RestClients.PaymentService
{
    // The vendor's payment service client (NSwag style), written plainly. The base URL takes the
    // MELDATO_SERVER_URL server when that is set.
    public class PaymentServiceRestApi
    {
        private readonly string _baseUrl;
        private readonly HttpClient _httpClient;

        public PaymentServiceRestApi(string baseUrl, HttpClient httpClient)
        {
            _baseUrl = meldaTo.Classes.ServiceAddress.Resolve(baseUrl).TrimEnd('/');
            _httpClient = httpClient;
        }

        public Task<PaymentProviderSettings> GetPaymentProviderSettingAsync(long locationId) => Get<PaymentProviderSettings>($"PaymentProviderSettings/ByLocation/{locationId}");

        /// <summary>
        /// Unlike ClientServiceRestClientBase.Send, this gives a 400 no special handling: every
        /// status outside 200–299 throws ApiException. Headers are collected only on failure.
        /// </summary>
        private async Task<T> Get<T>(string route)
        {
            using (var response = await _httpClient.GetAsync(_baseUrl + "/" + route).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status < 200 || status > 299)
                {
                    var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => h.Value);
                    throw new ApiException("The HTTP status code of the response was not expected (" + status + ").", status, text, headers, null);
                }
                // An empty or whitespace body returns null instead of throwing.
                return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
            }
        }
    }

    public class PaymentProviderSettings
    {
        public long Id { get; set; }
        public long LocationId { get; set; }
        public string ProviderName { get; set; }
    }

    // the payment service's own name for the client service's exception, as each generated client has one
    public class ApiException : myc_RestClients.ClientService.ApiException
    {
        public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception innerException)
            : base(message, statusCode, response, headers, innerException)
        {
        }
    }
}
