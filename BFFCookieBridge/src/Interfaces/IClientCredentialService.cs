/*
 * Looks up, rotates and updates stored API credentials, keyed by service code. The tests show the
 * expected behaviour. Each rotation call adds a new credential row and revokes the one before, so
 * the active lookup returns the newest row. UpdateApplicationEncryptionKey writes the package's
 * secret and expiry onto the active credential for the package's code, and returns null when no
 * credential has that code.
 */
using BFFCookieBridge.Encryptions.EncryptionServices;
using BFFCookieBridge.Entities;

namespace BFFCookieBridge.Interfaces
{
    public interface IClientCredentialService
    {
        /// <summary>
        /// The active credential of a service; throws KeyNotFoundException when there is none
        /// </summary>
        Task<ClientApiCredential> GetClientConfigAsync(string serviceCode);
        Task<bool> DoPrivatePublicKeyRotationAsync(string externalApiCode, string externalApiName);
        Task<ClientApiCredential> UpdateApplicationEncryptionKey(ClientSecretPackageResponse request, CancellationToken cancellationToken = default);
        Task<ClientApiCredential> StoreRsaEncryptionKey(string externalApiCode, string externalApiName, string publicKey, string privateKey,
            string externalApiSecretKey = null, string externalApiPublicKey = null, DateTime? expiresAt = null, CancellationToken cancellationToken = default);
        Task<ClientApiCredential> GetActiveClientApiCredentialAsync(string externalApiCode, CancellationToken cancellationToken = default);
        Task<List<ClientApiCredential>> GetAllActiveClientApiCredentialAsync(CancellationToken cancellationToken = default);
    }
}
