/*
 * Persists API key credential records by key id; the tests show expired records listed separately,
 * a missing id read as null and a repeated delete tolerated.
 */
using BFFCookieBridge.Entities;

namespace RSAKeyEncryptionManagement.Interfaces
{
    public interface IApiKeyRepository
    {
        Task SaveApiKeyInfoAsync(ClientApiCredential apiKeyInfo);
        Task<ClientApiCredential?> GetApiKeyInfoAsync(string keyId);
        Task<IEnumerable<ClientApiCredential>> GetAllApiKeysAsync();
        Task<IEnumerable<ClientApiCredential>> GetExpiredApiKeysAsync();
        Task UpdateApiKeyInfoAsync(ClientApiCredential apiKeyInfo);
        Task DeleteApiKeyInfoAsync(string keyId);
    }
}
