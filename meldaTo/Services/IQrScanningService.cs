/*
 * Platform QR scan returning the text read, with caller-chosen prompts.
 */
using System.Threading.Tasks;

namespace meldaTo.Services
{
    public interface IQrScanningService
    {
        Task<string> ScanAsync(string topText, string bottomText);
    }
}
