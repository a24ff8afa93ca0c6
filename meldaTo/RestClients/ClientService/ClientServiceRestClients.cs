/*
 * Three clients share one base. It builds the request URL, sends an optional JSON body through a
 * caller-supplied HttpClient, and maps the answer. A 400 with a parsable body becomes
 * ApiException<BadRequestResponse>, any other status outside 200 to 299 becomes ApiException, and
 * an empty success body becomes default(T). The mobile application client covers purses, vending,
 * AGB and QR codes, the CRUD client plain entities, and the third service info and QR images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace myc_RestClients.ClientService
{
    // The vendor's client service clients (NSwag style), written plainly: each method is one call of
    // Send with its verb and route under the base URL. Bodies and answers are JSON with the C# property
    // names. The base URL takes the MELDATO_SERVER_URL server when that is set.
    public abstract class ClientServiceRestClientBase
    {
        /// <summary>
        /// Already resolved and without a trailing slash, so Send joins each route with exactly one
        /// slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Owned by the caller and not disposed here. Its default headers, such as the bearer
        /// token, go with every request.
        /// </summary>
        private readonly HttpClient _httpClient;

        protected ClientServiceRestClientBase(string baseUrl, HttpClient httpClient)
        {
            // For example, a base ending in "/api/x/" becomes "/api/x", and route "Currencies/5"
            // then becomes "/api/x/Currencies/5".
            _baseUrl = meldaTo.Classes.ServiceAddress.Resolve(baseUrl).TrimEnd('/');
            _httpClient = httpClient;
        }

        protected static string Esc(string value)
        {
            // Null becomes an empty parameter instead of an exception; for example, "a b&c"
            // becomes "a%20b%26c".
            return Uri.EscapeDataString(value ?? "");
        }

        protected async Task<T> Send<T>(HttpMethod method, string route, object body = null)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + "/" + route))
            {
                // Without a body no Content is set, so bodiless GET and DELETE requests carry no
                // content headers.
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                // The request and the response are both disposed once the body has been read.
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before any status check, so error answers can carry it into
                    // the exception.
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var status = (int)response.StatusCode;
                    // Response and content headers are combined into one dictionary for the
                    // exceptions.
                    var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => h.Value);
                    // Only a non-blank 400 body is tried as BadRequestResponse. If it fails to
                    // parse, or parses to null, the generic ApiException below is thrown.
                    if (status == 400 && !string.IsNullOrWhiteSpace(text))
                    {
                        BadRequestResponse result = null;
                        try
                        {
                            result = JsonConvert.DeserializeObject<BadRequestResponse>(text);
                        }
                        catch (JsonException)
                        {
                        }
                        if (result != null)
                        {
                            throw new ApiException<BadRequestResponse>("Bad request", status, text, headers, result, null);
                        }
                    }
                    // Any other non-2xx status ends here, including a 400 whose body was blank or
                    // not parsable.
                    if (status < 200 || status > 299)
                    {
                        throw new ApiException("The HTTP status code of the response was not expected (" + status + ").", status, text, headers, null);
                    }
                    // A blank success body gives default(T): null for classes, false for bool and
                    // 0 for numbers.
                    return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
                }
            }
        }
    }

    public class ClientServiceMobileApplicationRestClient : ClientServiceRestClientBase
    {
        public ClientServiceMobileApplicationRestClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        /// <summary>
        /// Routes without a result use Send&lt;object&gt;, which still parses any JSON they answer
        /// and then drops it.
        /// </summary>
        public Task SetLastLocaleAsync(string lastLocale, Guid purseUuid) => Send<object>(HttpMethod.Post, $"MobileApplication/Purses/{purseUuid}/LastLocale?locale={Esc(lastLocale)}");

        /// <summary>
        /// Booleans go as lowercase true or false, not the True or False of bool.ToString().
        /// </summary>
        public Task DoClearingNowAsync(Guid purseUuid, bool blockPurse) => Send<object>(HttpMethod.Post, $"MobileApplication/Purses/{purseUuid}/DoClearingNow?blockPurse={(blockPurse ? "true" : "false")}");

        public Task PayoutRequestAsync(Guid purseUuid, bool blockPurse) => Send<object>(HttpMethod.Post, $"MobileApplication/Purses/{purseUuid}/PayoutRequest?blockPurse={(blockPurse ? "true" : "false")}");

        public Task<VendingBaseDataResponse> GetVendingBaseDataAsync() => Send<VendingBaseDataResponse>(HttpMethod.Get, "MobileApplication/VendingBaseData");

        public Task<meldaTo.Models.PaymentDoneNotificationModel> SendVendingTransactionAsync(VendingSendTransactionRequest body) => Send<meldaTo.Models.PaymentDoneNotificationModel>(HttpMethod.Post, "MobileApplication/VendingTransactions", body);

        public Task<meldaTo.Classes.NotificationServiceClient.GetAGBResponse> GetLatestAGBAsync(string userId, string locale) => Send<meldaTo.Classes.NotificationServiceClient.GetAGBResponse>(HttpMethod.Get, $"MobileApplication/AGB/Latest?userId={Esc(userId)}&locale={Esc(locale)}");

        public Task AcceptAGBAsync(int version, string userId, string firstName, string lastName, string locale) => Send<object>(HttpMethod.Post, $"MobileApplication/AGB/{version}/Accept?userId={Esc(userId)}&firstName={Esc(firstName)}&lastName={Esc(lastName)}&locale={Esc(locale)}");

        public Task<ResolveQRCodeTokenResponse> ResolveQRCodeTokenAsync(string qrCode, string locale) => Send<ResolveQRCodeTokenResponse>(HttpMethod.Post, $"MobileApplication/ResolveQRCodeToken?qrCode={Esc(qrCode)}&locale={Esc(locale)}");

        /// <summary>
        /// userId is a Guid and is not escaped; its default text is hex digits and hyphens only.
        /// </summary>
        public Task<ConnectQRCodesRedeemHistory> RedeemQrCodeAsync(string qrCode, Guid userId, string source) => Send<ConnectQRCodesRedeemHistory>(HttpMethod.Post, $"MobileApplication/RedeemQrCode?qrCode={Esc(qrCode)}&userId={userId}&source={Esc(source)}");

        public Task<Purse> GetPurseByUUIDAsync(Guid purseUuid) => Send<Purse>(HttpMethod.Get, $"MobileApplication/Purses/{purseUuid}");

        public Task<PurseTemplate> GetPurseTemplateByUUIDAsync(Guid templateUuid) => Send<PurseTemplate>(HttpMethod.Get, $"MobileApplication/PurseTemplates/{templateUuid}");

        public Task<Purse> CreatePurseByTemplateAsync(Guid templateUuid, CreatePurseByTemplateRequest body) => Send<Purse>(HttpMethod.Post, $"MobileApplication/PurseTemplates/{templateUuid}/CreatePurse", body);

        /// <summary>
        /// Takes the purse UUID as a string and escapes it, unlike the Guid overloads that put the
        /// Guid into the route directly.
        /// </summary>
        public Task<CreateTemporaryPayTokenResponse> GetTemporaryPayTokenAsync(string purseUuid) => Send<CreateTemporaryPayTokenResponse>(HttpMethod.Post, $"MobileApplication/Purses/{Esc(purseUuid)}/TemporaryPayToken");

        public Task<ICollection<GetLocationsWithPurseReponse>> GetLocationsWithPurseGetAsync(Guid userId) => Send<ICollection<GetLocationsWithPurseReponse>>(HttpMethod.Get, $"MobileApplication/Users/{userId}/LocationsWithPurse");

        public Task<Purse> GetPurseByUserIdAsync(Guid userId, string locale) => Send<Purse>(HttpMethod.Get, $"MobileApplication/Users/{userId}/Purse?locale={Esc(locale)}");

        /// <summary>
        /// page and itemsPerPage are passed as given; the answer's TotalPageCount says how many
        /// pages exist at that size.
        /// </summary>
        public Task<GetPurseTransactionsCompleteResponse> GetPurseTransactionsPaginatedAsync(Guid purseUuid, string order, int page, int itemsPerPage) => Send<GetPurseTransactionsCompleteResponse>(HttpMethod.Get, $"MobileApplication/Purses/{purseUuid}/Transactions?order={Esc(order)}&page={page}&itemsPerPage={itemsPerPage}");

        public Task<PurseTransactionJustHeaderResponse> GetPurseTransactionsHeaderPaginatedAsync(Guid purseUuid, string order, int page, int itemsPerPage) => Send<PurseTransactionJustHeaderResponse>(HttpMethod.Get, $"MobileApplication/Purses/{purseUuid}/TransactionHeaders?order={Esc(order)}&page={page}&itemsPerPage={itemsPerPage}");

        public Task<ICollection<PurseExtCardNumber>> GetExternalCardNumbersByPurseAsync(Guid purseUuid) => Send<ICollection<PurseExtCardNumber>>(HttpMethod.Get, $"MobileApplication/Purses/{purseUuid}/ExternalCardNumbers");
    }

    public class ClientServiceCrudRestClient : ClientServiceRestClientBase
    {
        public ClientServiceCrudRestClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        /// <summary>
        /// The CRUD client's routes sit directly under its base URL, with no MobileApplication
        /// prefix.
        /// </summary>
        public Task<Currency> CurrenciesGetAsync(long id) => Send<Currency>(HttpMethod.Get, $"Currencies/{id}");

        public Task<ICollection<Currency>> CurrenciesGetAsync() => Send<ICollection<Currency>>(HttpMethod.Get, "Currencies");

        public Task<Location> LocationsGetAsync(long id) => Send<Location>(HttpMethod.Get, $"Locations/{id}");

        /// <summary>
        /// PUT sends the whole Purse as the body, with the id given separately in the route.
        /// </summary>
        public Task PursesPutAsync(long id, Purse body) => Send<object>(HttpMethod.Put, $"Purses/{id}", body);

        public Task<ICollection<UserGroup>> UserGroupsGetAsync() => Send<ICollection<UserGroup>>(HttpMethod.Get, "UserGroups");

        public Task<ICollection<SubUserGroup>> SubUserGroupsGetAsync() => Send<ICollection<SubUserGroup>>(HttpMethod.Get, "SubUserGroups");

        public Task<ICollection<PriceList>> PriceListsGetAsync() => Send<ICollection<PriceList>>(HttpMethod.Get, "PriceLists");

        public Task<VendingArticle> VendingArticlesPostAsync(VendingArticle body) => Send<VendingArticle>(HttpMethod.Post, "VendingArticles", body);

        public Task<VendingMachineArticleMapping> VendingMachineArticleMappingsPostAsync(VendingMachineArticleMapping body) => Send<VendingMachineArticleMapping>(HttpMethod.Post, "VendingMachineArticleMappings", body);

        public Task VendingMachineArticleMappingsPutAsync(long id, VendingMachineArticleMapping body) => Send<object>(HttpMethod.Put, $"VendingMachineArticleMappings/{id}", body);

        public Task<JournalEntry> JournalEntriesPostAsync(JournalEntry body) => Send<JournalEntry>(HttpMethod.Post, "JournalEntries", body);
    }

    public class ClientServiceClientServiceRestClient : ClientServiceRestClientBase
    {
        public ClientServiceClientServiceRestClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
        {
        }

        public Task<ServiceInfoModel> GetServiceInfoAsync() => Send<ServiceInfoModel>(HttpMethod.Get, "ClientService/ServiceInfo");

        /// <summary>
        /// The answer's QrCodeAsBase64 is a data URI; width and height go through unchecked.
        /// </summary>
        public Task<QrCodeResponseModel> GenerateQrCodeAsync(string value, int width, int height) => Send<QrCodeResponseModel>(HttpMethod.Get, $"ClientService/QrCode?value={Esc(value)}&width={width}&height={height}");
    }

    public class ApiException : Exception
    {
        public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + (response ?? "(null)"), innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }

        /// <summary>
        /// Kept separately so callers can branch on the status without parsing Message.
        /// </summary>
        public int StatusCode { get; private set; }

        public string Response { get; private set; }

        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; private set; }
    }

    /// <summary>
    /// Carries the parsed 400 body. A catch for ApiException also catches this type, so the typed
    /// catch has to come before it.
    /// </summary>
    public class ApiException<TResult> : ApiException
    {
        public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, Exception innerException)
            : base(message, statusCode, response, headers, innerException)
        {
            Result = result;
        }

        public TResult Result { get; private set; }
    }
}
