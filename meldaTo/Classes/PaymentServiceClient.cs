/*
 * Exposes the payment service through one static lookup that returns a location's payment provider
 * settings. The static constructor creates its own HttpClient, separate from
 * ClientServiceClient's, so its bearer token must be set through this class's SetBearerToken.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using myc_RestClients.PaymentService;

namespace meldaTo.Classes
{
    public static class PaymentServiceClient
    {
        private static readonly string _url;
        private static readonly TimeSpan serviceTimeout = TimeSpan.FromSeconds(200);
        private static HttpClient httpClient;
        private static PaymentServiceRestApi client;

        static PaymentServiceClient()
        {
            _url = "https://gw2.vendor.example/api/payment";
            httpClient = new HttpClient();
            httpClient.Timeout = serviceTimeout;
            client = new PaymentServiceRestApi(_url, httpClient);
        }

        public static void SetBearerToken(string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// A 404 yields null, so callers must handle a null result. Any other ApiException is
        /// rethrown with its original stack.
        /// </summary>
        public static async Task<PaymentProviderSettings> GetPaymentProviderByLocation(long locationId)
        {
            PaymentProviderSettings paymentProviderSettings = null;

            try
            {
                paymentProviderSettings = await client.GetPaymentProviderSettingAsync(locationId)
                    .ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == 404)
                {
                    paymentProviderSettings = null;
                }
                else
                {
                    throw;
                }
            }

            return paymentProviderSettings;
        }
    }
}
