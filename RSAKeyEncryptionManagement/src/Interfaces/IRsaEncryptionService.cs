/*
 * Asynchronous RSA key pair generation, encryption and decryption, plus a check whether an expiry
 * time has passed.
 */
namespace RSAKeyEncryptionManagement.Interfaces
{
    public interface IRsaEncryptionService
    {
        Task<(string keyId, string publicKey, string privateKey)> GenerateKeyPairAsync(int expiryDays);
        Task<string> EncryptAsync(string plainText, string publicKey);
        Task<string> DecryptAsync(string encryptedText, string privateKey);
        bool IsKeyExpired(DateTime expiresAt);
    }
}
