/*
 * Builds registry entries that pair a lookup hash of a code with an encrypted payload.
 * CreateRegistryEntry joins the tier, name, message and link with pipes, hashes the code with
 * SHA-256, and encrypts the joined text with AES under a key derived from the secret. It returns
 * the hex hash and the Base64 ciphertext separated by a pipe.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalneTix.ExtraComps
{
    /// <summary>
    /// Helper class for encoding special codes
    /// </summary>
    public static class SpecialCodeHelper
    {
        /// <summary>
        /// Create a registry entry in "hash|encrypted" form
        /// </summary>
        public static string CreateRegistryEntry(string dnaCode, int tier, string donorName, string message, string socialLink, string secretKey)
        {
            // Create the data string
            string data = $"{tier}|{donorName}|{message}|{socialLink}";

            // Create hash of DNA code for lookup
            string hash = ComputeSHA256(dnaCode);

            // Encrypt the data
            string encrypted = EncryptAES(data, secretKey);

            // Return as "hash|encrypted" format for easy copy-paste
            return $"{hash}|{encrypted}";
        }
        
        static string ComputeSHA256(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(bytes);
                // The 32-byte digest becomes 64 hex characters. BitConverter separates byte pairs
                // with dashes, which are removed, and the result is lowercased.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
        
        static string EncryptAES(string plainText, string key)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // PBKDF2 uses a fixed salt and 10000 iterations. The first 16 bytes become an
                    // AES-128 key and the next 16 bytes the IV, both from the same stream, so the
                    // same secret always re-derives the same pair.
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(
                        key,
                        Encoding.UTF8.GetBytes("ZalleniaSalt2024"),
                        10000))
                    {
                        aes.Key = pbkdf2.GetBytes(16);
                        aes.IV = pbkdf2.GetBytes(16);
                    }
                    
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(
                            msEncrypt, 
                            encryptor, 
                            CryptoStreamMode.Write))
                        using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            // Disposing the writer and the crypto stream at the end of this block
                            // flushes the final padded block into the memory stream. ToArray must
                            // therefore come after the block, or the last block would be missing.
                            swEncrypt.Write(plainText);
                        }
                        
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
            catch
            {
                // Any failure returns this marker instead of throwing, so the entry becomes the
                // hash, a pipe and this text.
                return "ERROR-ENCRYPT";
            }
        }
    }
}
