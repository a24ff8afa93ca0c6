/*
 * Wraps the generated client-service REST clients in static methods for purses, vending articles
 * and machines, journal entries, terms acceptance, currencies and purse invitations. The static
 * constructor builds one HttpClient, limited to TLS 1.2 and to the certificate check in
 * ServicePointConfiguration. It hands that client to three REST clients, so a bearer token set
 * through SetBearerToken applies to every call any of them makes. Several methods read the current
 * purse or user from App state, which must be populated before they run. Error handling differs
 * per method: some swallow failures and return null, false or an empty string, while others rewrap
 * or rethrow them. Both invitation paths check the tenant encoded in the QR token, switch the
 * login tenant to it and refresh the access token, and only then resolve the token to a purse or
 * purse template.
 */
using myc_RestClients.ClientService;
using System;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;
using meldaTo.Models;
using Xamarin.Forms;
using Purse = myc_RestClients.ClientService.Purse;
using PurseTemplate = myc_RestClients.ClientService.PurseTemplate;
using SubUserGroup = myc_RestClients.ClientService.SubUserGroup;
using Currency = myc_RestClients.ClientService.Currency;
using Location = myc_RestClients.ClientService.Location;
using PriceList = myc_RestClients.ClientService.PriceList;
using VendingMachine = myc_RestClients.ClientService.VendingMachine;
using System.Net.Http;
using GetAGBResponse = meldaTo.Classes.NotificationServiceClient.GetAGBResponse;
using VendingArticle = myc_RestClients.ClientService.VendingArticle;
using VendingMachineArticleMapping = myc_RestClients.ClientService.VendingMachineArticleMapping;
using VendingTransaction = myc_RestClients.ClientService.VendingTransaction;
using GetPurseTransactionsCompleteResponse = myc_RestClients.ClientService.GetPurseTransactionsCompleteResponse;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace meldaTo.Classes
{
static public class ClientServiceClient
    {
        /// <summary>
        /// Base address shared by all three REST clients; it is set once in the static constructor.
        /// </summary>
        private static readonly string _url; 
        /// <summary>
        /// Applied as the HttpClient timeout, so a single request may run up to 200 seconds before
        /// HttpClient cancels it.
        /// </summary>
        private static readonly TimeSpan serviceTimeout = TimeSpan.FromSeconds(200);

        /// <summary>
        /// The single HttpClient behind all three REST clients; its default headers carry the
        /// bearer token.
        /// </summary>
        private static HttpClient httpClient;
        private static ClientServiceMobileApplicationRestClient client;
        private static ClientServiceCrudRestClient clientCrud;
        private static ClientServiceClientServiceRestClient clientClientService;

        /// <summary>
        /// Runs once, before the class is first used. The certificate callback accepts a server
        /// only after ServicePointConfiguration has loaded its thumbprint list, so any request made
        /// before that list exists fails the TLS handshake.
        /// </summary>
        static ClientServiceClient()
        {
            _url = "https://gw2.vendor.example/api/client";
            var clientHandler = new HttpClientHandler();

            clientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            clientHandler.ServerCertificateCustomValidationCallback = ServicePointConfiguration.ValidateServerCertficate;

 
            httpClient = new HttpClient(clientHandler);
            httpClient.Timeout = serviceTimeout;

           

            // All three clients share httpClient, which is why one SetBearerToken call authorizes
            // them all.
            client = new ClientServiceMobileApplicationRestClient(_url, httpClient);
            clientCrud = new ClientServiceCrudRestClient(_url, httpClient);
            clientClientService = new ClientServiceClientServiceRestClient(_url, httpClient);
        }

        /// <summary>
        /// Every exception, including one from a null purse, is caught and discarded. The returned
        /// task therefore always completes normally, and callers cannot tell whether the locale was
        /// stored.
        /// </summary>
        public static async Task SetLastLocale(Purse purse, string lastLocale)
        {
            try
            {
                await client.SetLastLocaleAsync(lastLocale, purse.Uuid);
            }
            catch(Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns an empty string on success. When an ApiException with a status other than 200
        /// occurs, the raw response body is returned instead, so callers treat any non-empty result
        /// as error text. Other exception types propagate, and App.MemoryObjects.currentPurse must
        /// be set.
        /// </summary>
        public static async Task<string> DoClearingNow(bool blockPurse)
        {
            var answer = "";
            try
            {
                await client.DoClearingNowAsync(App.MemoryObjects.currentPurse.Uuid, blockPurse).ConfigureAwait(false);	
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode != 200)
                {
                    answer = ex.Response;
                }
            }

            return answer;
        }

        /// <summary>
        /// Same result convention as DoClearingNow: an empty string on success, or the response
        /// body for a non-200 ApiException.
        /// </summary>
        public static async Task<string> PayoutRequest(bool blockPurse)
        {
            var answer = "";
            try
            {
                await client.PayoutRequestAsync(App.MemoryObjects.currentPurse.Uuid, blockPurse).ConfigureAwait(false);	
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode != 200)
                {
                    answer = ex.Response;
                }
            }

            return answer;
        }

        /// <summary>
        /// Returns the article as created by the service, or null if the call fails for any reason.
        /// </summary>
        public static async Task<VendingArticle> AddNewVendingArticle(VendingArticle article)
        {
            try
            {		
                return await clientCrud.VendingArticlesPostAsync(article).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Failures are rethrown as a plain Exception holding only the original message, so callers
        /// cannot catch the ApiException type or read its status code.
        /// </summary>
        public static async Task InsertVendingArticleMapping(VendingMachine machine, VendingArticle article, int selection)
        {
            try
            {
                await clientCrud.VendingMachineArticleMappingsPostAsync(new VendingMachineArticleMapping{Selection=selection, VendingArticleId=article.Id, VendingMachineId=machine.Id}).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends the whole mapping object to the address given by mapping.Id. Failures are
        /// rewrapped the same way as in InsertVendingArticleMapping.
        /// </summary>
        public static async Task UpdateVendingArticleMapping(VendingMachineArticleMapping mapping)
        {
            try
            {
                await clientCrud.VendingMachineArticleMappingsPutAsync(mapping.Id, mapping).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Stamps the entry with the device's local time at the moment of sending. Every exception
        /// becomes false, so this method never throws.
        /// </summary>
        public static async Task<bool> SendJournalEntry(JournalRequestModel journalRequest)
        {
            try
            {
                await clientCrud.JournalEntriesPostAsync(new JournalEntry{ 
                    EventDate = DateTime.Now,
                    EventType = journalRequest.EventType,
                    PurseUUID = journalRequest.PurseUUID,
                    UserUUID = journalRequest.UserUUID,
                    Title = journalRequest.Title,
                    Message = journalRequest.Message,
                }).ConfigureAwait(false);
            
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        public static async Task<VendingBaseDataResponse> GetVendingBaseData()
        {
            return await client.GetVendingBaseDataAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the request with Device.RuntimePlatform as its source, then copies the balance,
        /// invoice, store and terminal fields of the response into a PaymentDoneNotificationModel.
        /// Returns null when the call or the copy fails for any reason.
        /// </summary>
        public static async Task<PaymentDoneNotificationModel> SendVendingTransaction(VendingMachine machine, VendingArticle article, int machineNumber, int selection, int amount, Guid purseUUID)
        {
            var transactionrequest = new VendingSendTransactionRequest 
                { 
                    Article = article, 
                    Machine = machine, 
                    MachineNumber = machineNumber, 
                    Selection = selection, 
                    Amount = amount, 
                    PurseUUID = purseUUID,
                    Source = Device.RuntimePlatform
                };


            try{            
                var response = await client.SendVendingTransactionAsync(transactionrequest).ConfigureAwait(false);	
                return new PaymentDoneNotificationModel
                    { 
                        BalanceNew = response.BalanceNew, 
                        BalanceOld = response.BalanceOld, 
                        InvoiceNumber = response.InvoiceNumber, 
                        PurseUUID = response.PurseUUID, 
                        StoreName = response.StoreName, 
                        TerminalName = response.TerminalName, 
                        TotalGross = response.TotalGross 
                    };
            }
            catch(Exception ex)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Replaces the Authorization header on the shared HttpClient, so it affects all later
        /// requests from all three REST clients. PaymentServiceClient has its own HttpClient and is
        /// not affected.
        /// </summary>
        public static void SetBearerToken(string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public static async Task<GetAGBResponse> GetLatestAGB(string userId, string locale)
        {
            return await client.GetLatestAGBAsync(userId, locale).ConfigureAwait(false);
        }

        /// <summary>
        /// A 401 from the service yields a new, empty ServiceInfoModel instead of an error. Any
        /// other ApiException is rethrown with its original stack, and non-ApiException errors
        /// propagate.
        /// </summary>
        public static async Task<ServiceInfoModel> GetServiceInfo()
        {
            var answer = new ServiceInfoModel();
            try
            {
                answer = await clientClientService.GetServiceInfoAsync().ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode != 401)
                {
                    throw;
                }
            }

            return answer;
        }


        /// <summary>
        /// The device's current locale is sent along with the acceptance.
        /// </summary>
        public static async Task AcceptAGB(int version, string userId, string firstName, string lastName)
        {
            await client.AcceptAGBAsync(version, userId, firstName, lastName, App.GetCurrentDeviceLocale()).ConfigureAwait(false);
        }

        public static async Task<Currency> GetCurrency(long currencyId)
        {
            return await clientCrud.CurrenciesGetAsync(currencyId).ConfigureAwait(false);
        }
        /// <summary>
        /// Rejects a token from a different tenant, then stores the token's tenant and refreshes
        /// the access token before resolving the token. If the service returns no resolution, the
        /// answer carries only RequestedQrCode. An invalid token throws with the service's reason
        /// as the message.
        /// </summary>
        public static async Task<PurseInvitationResponse> ResolvePurseInvitationQrCode(String qrValue)
        {
            if (!IsSameTenant(qrValue) )
            {
                throw new Exception(bradalin.RESX.AppResources.AddLocationDifferentTenantError);
            }
            var answer = new PurseInvitationResponse();
            answer.RequestedQrCode = qrValue;
            // set LOGIN-Tenant to be the same as QR-LOGIN-Tenant
            await SetTenantId(qrValue);

           
            var resolvedToken = await client.ResolveQRCodeTokenAsync(qrValue, App.GetCurrentDeviceLocale()).ConfigureAwait(false);
            if (resolvedToken != null)
            {
                if (resolvedToken.Valid)
                {
                    if (resolvedToken.PurseUUID != null)
                    {
                        // Guid.Parse throws FormatException if the service returns a UUID string
                        // that is not a GUID. The purse and template lookups are independent, so
                        // the answer may hold either, both or neither.
                        answer.purse = await client.GetPurseByUUIDAsync(System.Guid.Parse(resolvedToken.PurseUUID)).ConfigureAwait(false);
                    }
                    if (resolvedToken.PurseTemplateUUID != null)
                    {
                        answer.purseTemplate = await client.GetPurseTemplateByUUIDAsync(System.Guid.Parse(resolvedToken.PurseTemplateUUID)).ConfigureAwait(false);
                    }
                    
                }
                else
                {
                    throw new Exception(resolvedToken.InvalidReason);
                }
            }

            return answer;

        }
        public static async Task<bool> IsShortTokenValid(string shortToken)
        {
        
            return await NotificationServiceClient.IsShortTokenValid(shortToken);
        }

        public static async Task<CreateTemporaryPayTokenResponse> GetTemporaryPayToken(string purseUuid)
        {
            return await client.GetTemporaryPayTokenAsync(purseUuid);
        }


        /// <summary>
        /// Looks up the QR token behind a short token, then runs the same tenant check, tenant
        /// switch and resolution as ResolvePurseInvitationQrCode. A bad-request response is
        /// rethrown as a plain Exception with the service's message. The "Token doesn't exist"
        /// exception thrown inside the try is not of that type, so it passes through unchanged.
        /// </summary>
        public static async Task<PurseInvitationResponse> ResolvePurseInvitationShortToken(String shortToken)
        {
            var answer = new PurseInvitationResponse();
            String qrToken;
            try
            {
                qrToken = await NotificationServiceClient.GetQrCodeByShortToken(shortToken, App.GetCurrentDeviceLocale()).ConfigureAwait(false);
                if (qrToken == null)
                {
                    throw new Exception("Token doesn't exist");
                }
                answer.RequestedQrCode = qrToken;

            }
            catch (ApiException<BadRequestResponse> ex)
            {

                throw new Exception(ex.Result.Message);
            }

            if (!IsSameTenant(qrToken))
            {
                throw new Exception(bradalin.RESX.AppResources.AddLocationDifferentTenantError);
            }

       
            // set LOGIN-Tenant to be the same as QR-LOGIN-Tenant
            await SetTenantId(qrToken);

            

            var resolvedToken = await client.ResolveQRCodeTokenAsync(qrToken, App.GetCurrentDeviceLocale()).ConfigureAwait(false);
            if (resolvedToken != null)
            {
                if (resolvedToken.Valid)
                {

                    if (resolvedToken.PurseUUID != null)
                    {
                        answer.purse = await client.GetPurseByUUIDAsync(System.Guid.Parse(resolvedToken.PurseUUID)).ConfigureAwait(false);
                    }
                    if (resolvedToken.PurseTemplateUUID != null)
                    {
                        answer.purseTemplate = await client.GetPurseTemplateByUUIDAsync(System.Guid.Parse(resolvedToken.PurseTemplateUUID)).ConfigureAwait(false);
                    }

                }
                else
                {
                    throw new Exception(resolvedToken.InvalidReason);
                }
            }

            return answer;

        }

        /// <summary>
        /// The tenant is the text before the first "##" in the token, or the whole token if it
        /// contains none. The check passes when no login tenant is set (null or "0"), when the
        /// login tenant parses as a GUID, or when both strings match exactly. Example: token
        /// "42##x" passes with login tenant "42" and fails with "7".
        /// </summary>
        private static bool IsSameTenant(string qrToken)
        {
            String qrTenant = qrToken.Split("##")[0];
            String loginTenant = UserServiceClient.getTenantId();

            // LoginTenantID == null is valid when you try to login without entering a tenant, in that case the login service will take the default tenant of your account
            if (loginTenant == null || loginTenant == "0")
            {
                return true;
            }
            Guid guid;
            if (Guid.TryParse(loginTenant, out guid))
            {
                return true;
            }
            if (qrTenant == loginTenant )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extracts the tenant the same way as IsSameTenant and stores it before calling
        /// RefreshAccessToken.
        /// </summary>
        private static async Task SetTenantId(string qrToken)
        {
            String tenant = qrToken.Split("##")[0];
            await UserServiceClient.SetTenantId(tenant);
            await UserServiceClient.RefreshAccessToken(null);
            
        }
        /// <summary>
        /// Result of both invitation resolvers; purse and purseTemplate stay null when the resolved
        /// token names neither.
        /// </summary>
        public class PurseInvitationResponse
        {
            public Purse purse { get; set; }

            public PurseTemplate purseTemplate { get; set; }

            public String RequestedQrCode { get; set; }
        }

        /// <summary>
        /// The new purse is owned by the current user, whose UserService_UserId must be a GUID
        /// string or Guid.Parse throws.
        /// </summary>
        public static async Task<Purse> CreatePurseFromTemplate(PurseTemplate template, string description, string name, System.Collections.Generic.ICollection<ExternalCardNumber> externalCardNumbers)
        {

            return await client.CreatePurseByTemplateAsync(template.Uuid, new CreatePurseByTemplateRequest
            {
                UserId = Guid.Parse(App.currentUser.UserService_UserId),
                Description = description,
                Name = name,
                ExternalCardNumbers = externalCardNumbers
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the device platform as the source of the redemption.
        /// </summary>
        public static async Task<ConnectQRCodesRedeemHistory> RedeemInvitation(string qrToken, Guid userId)
        {
            return await client.RedeemQrCodeAsync(qrToken, userId, Device.RuntimePlatform);
        }

        /// <summary>
        /// Throws FormatException if purseUUID is not a GUID.
        /// </summary>
        public static async Task<Purse> GetPurseByUUID(string purseUUID)
        {
            return await client.GetPurseByUUIDAsync(Guid.Parse(purseUUID)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the argument itself rather than anything read back from the service.
        /// </summary>
        public static async Task<Purse> SetPurse(Purse purse)
        {
            await clientCrud.PursesPutAsync(purse.Id, purse).ConfigureAwait(false);
            return purse;
        }

        public static async Task<ICollection<GetLocationsWithPurseReponse>> GetLocationsByUserId(string userId)
        {
            return await client.GetLocationsWithPurseGetAsync(Guid.Parse(userId)).ConfigureAwait(false);
        }

        /// <summary>
        /// A bad-request response becomes an Exception carrying the service's message. A 404
        /// returns null, and any other failure is rethrown as a plain Exception with the original
        /// message. A null result therefore means "not found" rather than an error.
        /// </summary>
        public static async Task<Purse> GetPurseByUserId(string userId)
        {
            Purse purse = null;
            try
            {
                purse = await client.GetPurseByUserIdAsync(Guid.Parse(userId), App.GetCurrentDeviceLocale())
                    .ConfigureAwait(false);
            }
            catch(ApiException<BadRequestResponse> ex)
            {
                throw new Exception(ex.Result.Message);   
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == 404)
                {
                    purse = null;
                }
                else
                {
                    throw new Exception(ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


            return purse;
        }

        public static async Task<QrCodeResponseModel> GenerateQrCode(string value, int qrWidth, int qrHeight)
        {
            return await clientClientService.GenerateQrCodeAsync(value, qrWidth, qrHeight).ConfigureAwait(false);
        }

        /// <summary>
        /// Requests one page of the current purse's transactions sorted "desc".
        /// App.MemoryObjects.currentPurse must be set.
        /// </summary>
        public static async Task<GetPurseTransactionsCompleteResponse> GetTransactionsCompleteAsync(int page, int itemsPerPage)
        {
            return await client.GetPurseTransactionsPaginatedAsync(App.MemoryObjects.currentPurse.Uuid, "desc", page, itemsPerPage).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same purse, order and paging as GetTransactionsCompleteAsync, but requests
        /// header data only.
        /// </summary>
        public static async Task<PurseTransactionJustHeaderResponse> GetTransactionsHeaderOnly(int page, int itemsPerPage)
        {
            return await client.GetPurseTransactionsHeaderPaginatedAsync(App.MemoryObjects.currentPurse.Uuid, "desc", page, itemsPerPage).ConfigureAwait(false);
        }

        public static async Task<Location> GetLocationById(long id)
        {
            return await clientCrud.LocationsGetAsync(id).ConfigureAwait(false);
        }

        public static async Task<ICollection<Currency>> GetCurrencies()
        {
            return await clientCrud.CurrenciesGetAsync().ConfigureAwait(false);
        }


        public static async Task<ICollection<PurseExtCardNumber>> GetExternalCardNumbersByPurse(Guid purseUUID)
        {
            return await client.GetExternalCardNumbersByPurseAsync(purseUUID).ConfigureAwait(false);
        }

        /// <summary>
        /// The cast succeeds only if the REST client returns an actual List&lt;UserGroup&gt;; any
        /// other ICollection causes an InvalidCastException.
        /// </summary>
        public static async Task<List<UserGroup>> GetUserGroups()
        {
            return (List<UserGroup>)await clientCrud.UserGroupsGetAsync().ConfigureAwait(false);
        }
        public static async Task<ICollection<SubUserGroup>> GetSubUserGroups()
        {
            return await clientCrud.SubUserGroupsGetAsync().ConfigureAwait(false);
        }

        public static async Task<ICollection<PriceList>> GetPriceLists()
        {
            return await clientCrud.PriceListsGetAsync().ConfigureAwait(false);
        }
    }
}
