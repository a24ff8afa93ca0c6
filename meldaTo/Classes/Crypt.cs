using System;
using System.Security.Cryptography;
using System.Text;

namespace meldaTo.Classes
{
    // Decrypts the secure data that the security service sends: Base64 of AES-256-CBC (PKCS7),
    // the 16-byte IV first, then the cipher text; the key is the app's own.
    public static class Crypt
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("meldaTo-securedata"));

        public static string DecryptText(string cipherText)
        {
            // Whitespace and surrounding double quotes are stripped first, so a JSON-quoted string
            // decodes. Data shorter than 16 bytes throws.
            var data = Convert.FromBase64String(cipherText.Trim().Trim('"'));
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // A wrong key or damaged data throws CryptographicException.
                var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
