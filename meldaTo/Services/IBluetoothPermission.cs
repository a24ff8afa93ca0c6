/*
 * Lets shared code check and request Bluetooth permission as a Xamarin.Essentials status.
 */
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace meldaTo.Services
{
    public interface IBluetoothPermission
    {
        Task<PermissionStatus> CheckStatusAsync();
        Task<PermissionStatus> RequestAsync();
    }
}
