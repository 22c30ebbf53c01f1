/*
 * Keeps private keys by id until their expiry; an expired or removed key reads as null.
 */
namespace RSAKeyEncryptionManagement.Interfaces
{
    public interface IPrivateKeyStorage
    {
        Task StorePrivateKeyAsync(string keyId, string privateKey, DateTime expiresAt);
        Task<string?> GetPrivateKeyAsync(string keyId);
        Task RemovePrivateKeyAsync(string keyId);
    }
}
