/*
 * Both interfaces share one implementation, and the async members wrap the synchronous work in
 * completed tasks. Each call creates and disposes its own RSA object, and keys move only as PEM
 * text. Nothing is kept between calls.
 */
using BFFCookieBridge.Encryptions.RsaEncryption;
using RSAKeyEncryptionManagement.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace RSAKeyEncryptionManagement.Services
{
    /// <summary>
    /// RSA key pairs (2048-bit, PEM text) and OAEP SHA-256 encryption with Base64 cipher text
    /// </summary>
    public class RsaEncryptionService : IRsaEncryptionService, IRsaEncryption
    {
        public Task<(string keyId, string publicKey, string privateKey)> GenerateKeyPairAsync(int expiryDays)
        {
            var (privateKey, publicKey) = GenerateKeys();
            // The key id is a fresh GUID with no link to the keys, and the public key comes before
            // the private key here, the reverse of GenerateKeys' order.
            return Task.FromResult((Guid.NewGuid().ToString(), publicKey, privateKey));
        }

        public (string privateKey, string publicKey) GenerateKeys()
        {
            using var rsa = RSA.Create(2048);
            return (rsa.ExportPkcs8PrivateKeyPem(), rsa.ExportSubjectPublicKeyInfoPem());
        }

        public Task<string> EncryptAsync(string plainText, string publicKey) =>
            Task.FromResult(EncryptString(plainText, publicKey));

        /// <summary>
        /// With OAEP SHA-256 a 2048-bit key fits at most 256 − 2×32 − 2 = 190 bytes of UTF-8 input;
        /// longer text makes Encrypt throw.
        /// </summary>
        public string EncryptString(string plainText, string publicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plainText), RSAEncryptionPadding.OaepSHA256));
        }

        public Task<string> DecryptAsync(string encryptedText, string privateKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKey);
            // Malformed Base64 throws FormatException; cipher text made under another key or
            // padding throws CryptographicException in Decrypt.
            return Task.FromResult(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encryptedText), RSAEncryptionPadding.OaepSHA256)));
        }

        /// <summary>
        /// DateTime comparison ignores Kind, so expiresAt must be given in UTC; an expiry equal to
        /// now is not yet expired.
        /// </summary>
        public bool IsKeyExpired(DateTime expiresAt) => DateTime.UtcNow > expiresAt;
    }
}
