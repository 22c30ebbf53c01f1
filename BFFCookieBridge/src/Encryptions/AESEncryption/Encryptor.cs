/*
 * Encrypts a string with AES-256 in CBC mode with PKCS7 padding. It generates a fresh random key
 * and IV on every call and returns them as an EncryptionResult with the IV packed in front of the
 * ciphertext, the layout that Decryptor expects. The key exists only in the returned result, so
 * the caller must keep it in order to decrypt later.
 */
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Models;
using System.Security.Cryptography;

namespace BFFCookieBridge.Encryptions.AESEncryption
{
    public class Encryptor(ILogger<Encryptor> logger): IEncryptor
    {
        const int KeySize = 256;
        const int BlockSize = 128;
        const CipherMode Mode = CipherMode.CBC;
        const PaddingMode Padding = PaddingMode.PKCS7;

        private readonly ILogger<Encryptor> _logger = logger;

        public EncryptionResult Encrypt(string plainText)
        {
            try
            {
                using Aes aes = Aes.Create();
                aes.KeySize = KeySize;
                aes.BlockSize = BlockSize;
                aes.Mode = Mode;
                aes.Padding = Padding;
                // A new key and IV are generated for every call, so encrypting the same text twice
                // gives different output.
                aes.GenerateKey();
                aes.GenerateIV();

                byte[] encryptedData;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    using MemoryStream msEncrypt = new();
                    using CryptoStream csEncrypt = new(msEncrypt, encryptor, CryptoStreamMode.Write);
                    // Disposing the writer at the end of this block flushes it and closes the
                    // CryptoStream, which writes the final padded block; reading msEncrypt before
                    // that would miss it.
                    using (StreamWriter swEncrypt = new(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    encryptedData = msEncrypt.ToArray();
                }

                // With a 128-bit block size the IV is 16 bytes, which matches the fixed split used
                // on decryption.
                return EncryptionResult.CreateEncryptedData(encryptedData, aes.IV, Convert.ToBase64String(aes.Key));
            }
            catch (CryptographicException ex)
            {
                // The original exception is only logged; callers receive a new
                // CryptographicException with a generic message.
                _logger.LogCritical(ex, "Encryption failed. Possible key or IV mismatch.");
                throw new CryptographicException("Encryption failed. Kindly contact support if issue persist");
            }
        }
    }
}
