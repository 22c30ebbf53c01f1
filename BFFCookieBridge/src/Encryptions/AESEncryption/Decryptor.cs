/*
 * Reverses AES-256 CBC encryption with PKCS7 padding, where the input is base64 text holding a
 * 16-byte IV followed by the ciphertext, plus a separate base64 key. One overload takes an
 * EncryptionResult and uses its own split. The other takes the two strings and splits them with a
 * private helper that uses the same layout. Both read the plaintext through a StreamReader. A
 * CryptographicException raised while reading is logged as critical and then rethrown with a
 * generic message.
 */
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Models;
using System.Security.Cryptography;

namespace BFFCookieBridge.Encryptions.AESEncryption
{
    public class Decryptor(ILogger<Decryptor> logger): IDecryptor
    {
        const int KeySize = 256;
        const int BlockSize = 128;
        const CipherMode Mode = CipherMode.CBC;
        const PaddingMode Padding = PaddingMode.PKCS7;
        private readonly ILogger<Decryptor> _logger = logger;

        public string Decrypt(EncryptionResult encryptionResult)
        {
            var key = Convert.FromBase64String(encryptionResult.Key);
            // The IV is not stored separately; it is taken from the first 16 bytes of the decoded
            // data.
            var (iv, encryptedData) = encryptionResult.GetIVAndEncryptedData();
            using Aes aes = Aes.Create();
            aes.KeySize = KeySize;
            aes.BlockSize = BlockSize;
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = Mode;
            aes.Padding = Padding;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            using MemoryStream msDecrypt = new(encryptedData);
            using CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read);
            using StreamReader srDecrypt = new(csDecrypt);

            // Only the read is guarded, because a wrong key or IV typically surfaces as a padding
            // error when the final block is processed during ReadToEnd.
            try
            {
                return srDecrypt.ReadToEnd();
            }
            catch (CryptographicException ex)
            {
                _logger.LogCritical(ex, "Decryption failed. Possible key or IV mismatch.");
                // The new exception has no inner exception, so callers see only the generic text;
                // the original details exist only in the log.
                throw new CryptographicException("Decryption failed. Kindly contact support if issue persist");
            }
        }
        /// <summary>
        /// Does the same as the EncryptionResult overload, but takes the packed ciphertext and the
        /// key as separate strings.
        /// </summary>
        public string Decrypt(string encryptedAesData, string aesKey)
        {
            var key = Convert.FromBase64String(aesKey);
            var (iv, encryptedData) = GetIVAndEncryptedData(encryptedAesData);
            using Aes aes = Aes.Create();
            aes.KeySize = KeySize;
            aes.BlockSize = BlockSize;
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = Mode;
            aes.Padding = Padding;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            using MemoryStream msDecrypt = new(encryptedData);
            using CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read);
            using StreamReader srDecrypt = new(csDecrypt);

            try
            {
                return srDecrypt.ReadToEnd();
            }
            catch (CryptographicException ex)
            {
                _logger.LogCritical(ex, "Decryption failed. Possible key or IV mismatch.");
                throw new CryptographicException("Decryption failed. Kindly contact support if issue persist");
            }
        }


        /// <summary>
        /// Splits decoded data into a 16-byte IV (one AES block) and the remaining ciphertext. For
        /// example, 48 decoded bytes give a 16-byte IV and 32 bytes of ciphertext. Fewer than 16
        /// bytes produce a negative array length, which throws.
        /// </summary>
        private static (byte[] iv, byte[] encryptedData) GetIVAndEncryptedData(string encryptedAesData)
        {
            var combinedData = Convert.FromBase64String(encryptedAesData);
            var iv = new byte[16];
            var encryptedData = new byte[combinedData.Length - 16];

            Array.Copy(combinedData, 0, iv, 0, 16);
            Array.Copy(combinedData, 16, encryptedData, 0, encryptedData.Length);

            return (iv, encryptedData);
        }
    }
}
