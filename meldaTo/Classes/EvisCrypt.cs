/*
 * Wraps AES-CBC with PKCS7 padding to encrypt and decrypt byte arrays, and builds an AES-CMAC tag
 * on top of it. AESEncrypt and AESDecrypt take the key and IV on each call, while Encrypt uses the
 * key fixed by the keyed constructor and a zero IV. AESCMAC derives two subkeys from the
 * encryption of a zero block, then pads or masks the final block. It runs CBC with a zero IV and
 * keeps the last real ciphertext block.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace meldaTo.Classes
{
    /// <summary>
    /// Krypto und CMAC Library
    /// </summary>
    public class EvisCrypt
    {
        private byte[] key = new byte[16];
        private byte[] iv = new byte[16];
        private Aes aes = Aes.Create();

        public enum CMAC_Length
        {
            Length_16 = 0x00, 
            Length_8 = 0x01
        }

        /// <summary>
        /// Krypto und CMAC Library
        /// </summary>
        /// <param name="key"></param>
        public EvisCrypt(byte[] key)
        {
            this.key = key;
            aes.IV = iv;
            aes.Key = this.key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
        }

        public EvisCrypt()
        {
            
        }

        public void LogEvisCryptConsole(string message)
        {
        }

        /// <summary>
        /// Encrypt fram with iv and key
        /// </summary>
        /// <param name="plain"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] plain)
        {

            // Output is the input rounded up to the next multiple of 16 with at least one padding
            // byte, so both 20 and 16 bytes give 32; only the ciphertext is returned.
            ICryptoTransform encryptor = this.aes.CreateEncryptor(aes.Key, aes.IV);
            byte[] buffer;

            using (var mem = new System.IO.MemoryStream())
            {
                using (var cs = new CryptoStream(mem, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(plain, 0, plain.Length);
                    cs.FlushFinalBlock();
                    buffer = mem.ToArray();
                }
            }

            byte[] sendbuffer = new byte[iv.Length + buffer.Length];
            Array.Copy(iv, 0, sendbuffer, 0, iv.Length);
            Array.Copy(buffer, 0, sendbuffer, iv.Length, buffer.Length);
            return buffer;
        }

        public byte[] AESDecrypt(byte[] key, byte[] iv, byte[] data)
        {
            byte[] truncatedIV = new byte[iv.Length];
            Array.Copy(iv, truncatedIV, iv.Length);

            // An IV longer than 16 bytes is replaced by the 16 bytes starting at offset 16, so for
            // a 32-byte value the second half is used.
            if (truncatedIV.Length > 16)
            {
                byte[] truncatedIvShort = new byte[16];
                Array.Copy(truncatedIV, 16, truncatedIvShort, 0, 16);

                LogEvisCryptConsole("Decrypt IV Longer 128bits [" + BitConverter.ToString(truncatedIV) + "] TRUNCATE => [" + BitConverter.ToString(truncatedIvShort) + "]");

                truncatedIV = truncatedIvShort;
            }
           
            using (var destination = new System.IO.MemoryStream())
            {
                AesCryptoServiceProvider provider = new AesCryptoServiceProvider();
                provider.Mode = CipherMode.CBC;
                provider.Padding = PaddingMode.PKCS7;

                using (var cryptoStream = new CryptoStream(destination, provider.CreateDecryptor(key, truncatedIV), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    cryptoStream.FlushFinalBlock();
                    return destination.ToArray();
                }
            }

        }


        public byte[] AESEncrypt(byte[] key, byte[] iv, byte[] data)
        {
            byte[] truncatedIV = new byte[iv.Length];
            Array.Copy(iv, truncatedIV, iv.Length);

            if (truncatedIV.Length > 16)
            {
                byte[] truncatedIvShort = new byte[16];
                Array.Copy(truncatedIV, 16, truncatedIvShort, 0, 16);

                LogEvisCryptConsole("Encrypt IV Longer 128bits [" + BitConverter.ToString(truncatedIV) + "] TRUNCATE => [" + BitConverter.ToString(truncatedIvShort) + "]");


                truncatedIV = truncatedIvShort;
            }

            using (var destination = new System.IO.MemoryStream())
            {
                AesCryptoServiceProvider provider = new AesCryptoServiceProvider();
                provider.Mode = CipherMode.CBC;
                provider.Padding = PaddingMode.PKCS7;

                using (var cryptoStream = new CryptoStream(destination, provider.CreateEncryptor(key, truncatedIV), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    cryptoStream.FlushFinalBlock();
                    return destination.ToArray();
                }
            }

        }


        /// <summary>
        /// Shifts the whole array left by one bit as one big-endian number, carrying each byte's
        /// top bit into the byte before it and dropping the carry out of index 0; {0x01,0x80}
        /// becomes {0x03,0x00}.
        /// </summary>
        private byte[] Rol(byte[] b)
        {

            byte[] r = new byte[b.Length];
            byte carry = 0;

            for (int i = b.Length - 1; i >= 0; i--)
            {
                ushort u = (ushort)(b[i] << 1);
                r[i] = (byte)((u & 0xff) + carry);
                carry = (byte)((u & 0xff00) >> 8);
            }

            return r;
        }

        public byte[] AESCMAC(byte[] key, byte[] payload, CMAC_Length cmac_length = CMAC_Length.Length_16)
        {
            byte[] sendPayload = new byte[payload.Length];
            Array.Copy(payload, sendPayload, payload.Length);

            // PKCS7 appends a full padding block to the 16-byte zero input, so only the first 16
            // bytes, the encryption of the zero block, are kept.
            byte[] c = AESEncrypt(key, new byte[16], new byte[16]).Take(16).ToArray();

            byte[] k1 = Rol(c);
            // Doubling in GF(2^128): if a top bit was shifted out, the reduction constant 0x87 is
            // folded into the last byte; k2 doubles k1 the same way.
            if ((c[0] & 0x80) == 0x80)
                k1[15] ^= 0x87;

            byte[] k2 = Rol(k1);
            if ((k1[0] & 0x80) == 0x80)
                k2[15] ^= 0x87;

            // A non-empty payload filling whole blocks has k1 XORed into its last block. Anything
            // else, including an empty payload, gets 0x80 and zeros up to the next multiple of 16
            // and is masked with k2, so 5 bytes gain 11 and an empty payload gains 16.
            if ((sendPayload.Length > 0) && (sendPayload.Length % 16 == 0))
            {
                for (int i = 0; i < k1.Length; i++)
                    sendPayload[sendPayload.Length - 16 + i] ^= k1[i];
            }
            else
            {
                byte[] stuffing = new byte[16 - (sendPayload.Length % 16)];
                stuffing[0] = 0x80;
                sendPayload = sendPayload.Concat(stuffing).ToArray();

                for (int i = 0; i < k2.Length; i++)
                    sendPayload[sendPayload.Length - 16 + i] ^= k2[i];
            }

            byte[] _encrypted = AESEncrypt(key, new byte[16], sendPayload);

            byte[] cmac = new byte[16];
            // The padded input is a multiple of 16, so PKCS7 adds one extra ciphertext block; the
            // tag is the block before it, starting 32 bytes from the end.
            Array.Copy(_encrypted, (_encrypted.Length - 2 * cmac.Length), cmac, 0, cmac.Length);

            // The 8-byte variant keeps the first half of the tag.
            if (cmac_length == CMAC_Length.Length_8)
            {
                byte[] cmac_8 = new byte[8];
                Array.Copy(cmac, cmac_8, 8);
                return cmac_8;
            }

            return cmac;
        }

    }
}
