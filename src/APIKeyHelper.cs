/*
 * Decrypts Base64 text with AES, where both the key and the IV are hashed from the single
 * SecretKey string. It is used to recover values that were stored encrypted elsewhere.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyvaRo
{
    class APIKeyHelper
    {
        /// <summary>
        /// Hashed twice in AesDecryptBase64, so changing it changes both the key and the IV at
        /// once.
        /// </summary>
        private static string SecretKey = "YOUR_SECRET_KEY";

        /// <summary>
        /// Decrypts a Base64 string with AES(CBC) 256, the key derived with SHA256.
        /// </summary>
        /// <param name="SourceStr">The Base64 encoded cipher text.</param>
        /// <returns>The decrypted text.</returns>
        internal static string AesDecryptBase64(string SourceStr)
        {
            try
            {
                string decrypted = "";
                AesCryptoServiceProvider aesalg = new AesCryptoServiceProvider();
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                // SHA256 yields 32 bytes, which selects AES-256. The MD5 hash below yields 16
                // bytes, matching the AES block size needed for the IV.
                byte[] Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(SecretKey));
                byte[] IV = md5.ComputeHash(Encoding.UTF8.GetBytes(SecretKey));
                aesalg.Key = Key;
                aesalg.IV = IV;
                var decryptor = aesalg.CreateDecryptor();
                byte[] inputByteArray = Convert.FromBase64String(SourceStr);
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    using (var cryptoStream =
                        new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
                        // Decrypts the last block and strips its padding. A wrong key or corrupt
                        // input fails here with a CryptographicException, while bad Base64 has
                        // already thrown at FromBase64String.
                        cryptoStream.FlushFinalBlock();
                        decrypted = Encoding.UTF8.GetString(memoryStream.ToArray());
                    }
                }

                return decrypted;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
