/*
 * Loads a list of accepted server certificate thumbprints and checks TLS certificates against it.
 * SetUp downloads and decrypts the list and stores it in SupportedFingerprints. It then installs
 * ValidateServerCertficate as the process-wide ServicePointManager callback, and
 * ClientServiceClient plugs the same method into its HttpClientHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace meldaTo.Classes
{
    public static class ServicePointConfiguration
    {
        public class SecureDataResponse
        {
            public List<Payload> Payload { get; set; }
        }

        public class Payload
        {
            public string Domain { get; set; }
            public string Subject { get; set; }
            public string Thumbprint { get; set; }
            public int Millis { get; set; }
        }

        /// <summary>
        /// Stays null until SetUp succeeds; while it is null, every certificate is rejected.
        /// </summary>
        static SecureDataResponse SupportedFingerprints;

        /// <summary>
        /// Because this is async void, it cannot be awaited, and callers cannot know when the list
        /// is ready. A download, decrypt or parse failure is only logged and leaves the list null.
        /// The DONE message is logged in either case.
        /// </summary>
        public static async void SetUp()
        {
            using (HttpClient client = new HttpClient())
            {
                App.ConsoleLog("Download SSL Certificate Thumbprints...");
                try
                {
                    var encryptedData = await client.GetStringAsync(ServiceAddress.Resolve("https://security.vendor.example/securedata")).ConfigureAwait(false);

                    var secureData = Crypt.DecryptText(encryptedData);

                    SupportedFingerprints = JsonConvert.DeserializeObject<SecureDataResponse>(secureData);
                }
                catch (Exception ex)
                {
                    App.ConsoleLog("EXCEPTION: " + ex.ToString());

                }
                App.ConsoleLog("Download SSL Certificate Thumbprints DONE!");
            }

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertficate);

        }

        public static bool ValidateServerCertficate(
                object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the platform reports no chain or name errors and its
            // SHA-1 hash, as a hex string, equals some entry's Thumbprint, ignoring case. The ==
            // true comparison turns a null list or payload into false.
            return sslPolicyErrors == SslPolicyErrors.None
                && SupportedFingerprints?.Payload?.Any(p => string.Equals(p.Thumbprint, certificate.GetCertHashString(), StringComparison.OrdinalIgnoreCase)) == true;
        }
    }
}
