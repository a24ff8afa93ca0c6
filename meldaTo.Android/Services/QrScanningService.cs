/*
 * Registered with the Xamarin.Forms DependencyService so shared code can resolve it; each call
 * runs one ZXing camera scan with the caller's prompt texts.
 */
using System;
using System.Threading.Tasks;
using meldaTo.Droid.Services;
using meldaTo.Services;
using ZXing.Mobile;

[assembly: Xamarin.Forms.Dependency(typeof(QrScanningService))]
namespace meldaTo.Droid.Services
{
    public class QrScanningService : IQrScanningService
    {
        public QrScanningService()
        {

        }

        public async Task<string> ScanAsync(string topText, string bottomText)
        {
            var optionsCustom = new MobileBarcodeScanningOptions();

            var scanner = new MobileBarcodeScanner()
            {
                TopText = topText,
                BottomText = bottomText
            };
            var scanResult = await scanner.Scan(optionsCustom);
            // A null scan result becomes an empty string, so callers always receive a string.
            return scanResult != null ? scanResult.Text : "";
        }
    }
}
