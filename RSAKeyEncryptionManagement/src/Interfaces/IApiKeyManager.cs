/*
 * Creates, rotates, reads back and checks encrypted API keys; as the tests show, rotation yields a
 * new key id and the old id stops verifying.
 */
using BFFCookieBridge.Entities;

namespace RSAKeyEncryptionManagement.Interfaces
{
    public interface IApiKeyManager
    {
        Task<ClientApiCredential> CreateApiKeyAsync(string apiKey, string keyPurpose);
        Task<ClientApiCredential> RotateApiKeyAsync(string keyId, string newApiKey);
        Task<string> GetDecryptedApiKeyAsync(string keyId);
        Task<bool> IsApiKeyValidAsync(string keyId);
    }
}
