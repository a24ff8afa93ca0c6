/*
 * Session data is loaded from the client service through ClientServiceClient and cached on this
 * instance. App replaces the whole instance on logout and account deletion, which drops the cache.
 * Setting a purse loads its location, fetches the currency when it differs, and then reports the
 * device locale for that purse.
 */
using System;
using System.Threading.Tasks;
using meldaTo.Models.RestModels.UserService;
using myc_RestClients.ClientService;

namespace meldaTo.Classes
{
    // What the app keeps in memory while it runs: the user's purse with its location and currency,
    // the service info, the vending base data and the latest AGB.
    public class MemoryObjects
    {
        public Purse currentPurse { get; set; }
        public Location currentLocation { get; set; }
        public Currency currentCurrency { get; set; }
        public ServiceInfoModel clientServiceInfo { get; set; }
        public VendingBaseDataResponse vendingBaseData { get; set; }
        public NotificationServiceClient.GetAGBResponse latestAgb { get; set; }
        public UserModel userDetails { get; set; }
        /// <summary>
        /// Defaults to 5, and nothing in this class changes it.
        /// </summary>
        public int BiometricMaxBeforePIN { get; set; } = 5;

        /// <summary>
        /// Logs the reason and returns false instead of throwing. On success the answer is kept, so
        /// LoadClientServiceInfo makes no second call.
        /// </summary>
        public async Task<bool> CheckClientServiceConnectivity()
        {
            try
            {
                clientServiceInfo = await ClientServiceClient.GetServiceInfo();
                return true;
            }
            catch (Exception ex)
            {
                App.ConsoleLog("[MemoryObjects]", $"Client service not reachable: {ex.Message}");
                return false;
            }
        }

        // the connectivity check has fetched it already
        public async Task LoadClientServiceInfo()
        {
            // ??= fetches only when nothing is cached, so a freshly created MemoryObjects fetches
            // again.
            clientServiceInfo ??= await ClientServiceClient.GetServiceInfo();
        }

        public async Task LoadLatestAGB(string userId)
        {
            latestAgb = await ClientServiceClient.GetLatestAGB(userId, App.GetCurrentDeviceLocale());
        }

        public async Task LoadVendingBaseData()
        {
            vendingBaseData = await ClientServiceClient.GetVendingBaseData();
        }

        public async Task<bool> ReloadPurse(string userId)
        {
            return await SetPurse(await ClientServiceClient.GetPurseByUserId(userId));
        }

        public async Task<bool> ReloadPurse(Purse purse)
        {
            return await SetPurse(await ClientServiceClient.GetPurseByUUID(purse.Uuid.ToString()));
        }

        /// <summary>
        /// Reloads the current purse by its UUID, so currentPurse must already be set.
        /// </summary>
        public async Task<bool> ReloadPurse()
        {
            return await ReloadPurse(currentPurse);
        }

        private async Task<bool> SetPurse(Purse purse)
        {
            // A null answer reports false and leaves the purse, location and currency as they
            // were.
            if (purse == null)
            {
                return false;
            }

            currentLocation = await ClientServiceClient.GetLocationById(purse.LocationId);
            // With no currency cached, null never equals a long id, so the first purse always
            // fetches its currency. Later purses fetch only when the location's currency id
            // changes.
            if (currentCurrency?.Id != currentLocation.CurrencyId)
            {
                currentCurrency = await ClientServiceClient.GetCurrency(currentLocation.CurrencyId);
            }
            // The purse is assigned only after the location and currency calls return. If one of
            // them throws, currentPurse keeps the previous purse.
            currentPurse = purse;
            await ClientServiceClient.SetLastLocale(purse, App.GetCurrentDeviceLocale());
            return true;
        }
    }
}
