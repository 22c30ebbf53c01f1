using BFFCookieBridge.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Models;

namespace RSAKeyEncryptionManagement.Services
{
    /// <summary>
    /// API key manager for encrypted API key management system
    /// </summary>
    public class ApiKeyManager : IApiKeyManager
    {
        private readonly IApiKeyRepository _apiKeyRepository;
        private readonly IRsaEncryptionService _rsaEncryptionService;
        private readonly IPrivateKeyStorage _privateKeyStorage;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ApiKeyManager> _logger;
        private readonly string _merchantCode;
        private readonly int _KeyExpiryDays;

        public ApiKeyManager(IApiKeyRepository apiKeyRepository,
            IRsaEncryptionService rsaEncryptionService,
            IPrivateKeyStorage privateKeyStorage,
            ILogger<ApiKeyManager> logger,
            IConfiguration configuration)
        {
            _apiKeyRepository = apiKeyRepository;
            _rsaEncryptionService = rsaEncryptionService;
            _privateKeyStorage = privateKeyStorage;
            _configuration = configuration;
            _logger = logger;
            _merchantCode = _configuration["AppSettings:MerchantCode"]
                ?? throw new ArgumentNullException(nameof(_merchantCode), "MerchantCode is not configured.");


            // Convert string to int
            if (!int.TryParse(_configuration["AppSettings:KeyExpiryDays"], out _KeyExpiryDays))
            {
                // Any setting that is absent or not parseable as an int ends up here, and both
                // cases raise ArgumentNullException.
                throw new ArgumentNullException(nameof(_KeyExpiryDays), "KeyExpiryDays is not configured or is not a valid integer.");
            }
        }

        /// <summary>
        /// This constructor leaves every field unset, so calling a method on an instance built this
        /// way dereferences null services.
        /// </summary>
        public ApiKeyManager()
        {
        }

        /// <summary>
        /// Create a new encrypted API key pair
        /// </summary>
        /// <param name="apiKey">The original API key to encrypt</param>
        /// <param name="keyPurpose">The purpose of the API key</param>
        /// <returns>API key information</returns>
        public async Task<ClientApiCredential> CreateApiKeyAsync(string apiKey, string keyPurpose)
        {
            // Any failure is logged and then rethrown. By that time the database row may already
            // be saved, with no matching private key stored.
            try
            {
                // Generate RSA key pair (asymmetric encryption key pair for pubkey encryption and private key decryption)
                var (keyId, publicKey, privateKey) = await _rsaEncryptionService.GenerateKeyPairAsync(_KeyExpiryDays);

                // Encrypt API key using public key
                var encryptedApiKey = await _rsaEncryptionService.EncryptAsync(apiKey, publicKey);

                // Calculate expiration timestamp
                var createdAt = DateTime.UtcNow;
                // A record created at 10:00 UTC on day 1 with KeyExpiryDays = 30 expires at 10:00
                // UTC on day 31. Zero or negative values make it expire at once or in the past.
                var expiresAt = createdAt.AddDays(_KeyExpiryDays);

                // Create API key information
                var apiKeyInfo = new ClientApiCredential
                {
                    ClientKeyApiId = new ClientKeyApiId(Guid.Parse(keyId)),
                    PublicKey = publicKey,
                    EncryptedApiKey = encryptedApiKey,
                    Purpose = keyPurpose,
                    CreatedAt = createdAt,
                    ExpiresAt = expiresAt,
                    Name = "DefaultName", // Default value, can be modified
                    Url = "https://default.url", // Default value, can be modified
                    Code = "DefaultCode", // Default value, can be modified
                    IsRevoked = false,
                    IsActive = true,
                    CreatedBy = "System Application",
                    MerchantCode = _merchantCode,
                    AuthTypeId = 2,
                };

                // Save API key information
                await _apiKeyRepository.SaveApiKeyInfoAsync(apiKeyInfo);

                // Store private key
                await _privateKeyStorage.StorePrivateKeyAsync(keyId, privateKey, expiresAt);

                // The returned record carries the public key and ciphertext, never the private key
                // or the plain API key.
                return apiKeyInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create encrypted API key");
                throw;
            }
        }

        /// <summary>
        /// Rotate (create new and invalidate old) API key
        /// </summary>
        /// <param name="keyId">Old API key ID to rotate</param>
        /// <param name="newApiKey">The new API key that needs to be encrypted</param>
        /// <returns>New API key information</returns>
        public async Task<ClientApiCredential> RotateApiKeyAsync(string keyId, string newApiKey)
        {
            // The existing key id is used to look up the record, while the new record gets the id
            // of its own new key pair.
            try
            {
                // Get existing API key information
                var existingKeyInfo = await _apiKeyRepository.GetApiKeyInfoAsync(keyId);
                if (existingKeyInfo == null)
                {
                    // This KeyNotFoundException is the class declared below in this namespace; it
                    // derives from the System.Collections.Generic one that callers catch.
                    throw new KeyNotFoundException($"API key with ID {keyId} not found");
                }

                // Create new API key pair
                var newKeyInfo = await CreateApiKeyAsync(newApiKey, existingKeyInfo.Purpose);

                // Mark old API key as rotated
                var updateInfo = new ClientApiCredential
                {
                    ClientKeyApiId = existingKeyInfo.ClientKeyApiId,
                    EncryptedApiKey = existingKeyInfo.EncryptedApiKey,
                    Name = existingKeyInfo.Name,
                    Url = existingKeyInfo.Url,
                    Code = existingKeyInfo.Code,
                    PublicKey = existingKeyInfo.PublicKey,
                    ExpiresAt = existingKeyInfo.ExpiresAt,
                    IsRevoked = existingKeyInfo.IsRevoked,
                    IsActive = existingKeyInfo.IsActive,
                    IsRotated = true,
                    Purpose = existingKeyInfo.Purpose,
                    RotatedToKeyId = newKeyInfo.ClientKeyApiId.ToString(),
                    CreatedAt = existingKeyInfo.CreatedAt,
                    LastUpdatedAt = DateTime.UtcNow,
                    CreatedBy = existingKeyInfo.CreatedBy,
                    LastUpdatedBy = "System Application",
                    MerchantCode = existingKeyInfo.MerchantCode,
                    AuthTypeId = existingKeyInfo.AuthTypeId,
                };

                // Update attaches a new instance that has the same key, so every column shown is
                // written. A property left out here would be reset to its default.
                await _apiKeyRepository.UpdateApiKeyInfoAsync(updateInfo);

                // The old record keeps IsActive and IsRevoked unchanged; only IsRotated and
                // RotatedToKeyId mark the change.
                return newKeyInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rotate API key with ID {KeyId}", keyId);
                throw;
            }
        }

        /// <summary>
        /// Retrieve encrypted API key and decrypt it
        /// </summary>
        /// <param name="keyId">API key ID</param>
        /// <returns>Decrypted API key</returns>
        public async Task<string> GetDecryptedApiKeyAsync(string keyId)
        {
            try
            {
                // Get API key information
                var apiKeyInfo = await _apiKeyRepository.GetApiKeyInfoAsync(keyId);
                if (apiKeyInfo == null)
                {
                    throw new KeyNotFoundException($"API key with ID {keyId} not found");
                }

                // Check if key has expired
                if (apiKeyInfo.ExpiresAt.HasValue)
                {
                    // Expiry is checked against the record first. The storage layer checks its own
                    // stored expiry again when the private key is read.
                    if (_rsaEncryptionService.IsKeyExpired(apiKeyInfo.ExpiresAt.Value))
                    {
                        throw new InvalidOperationException($"API key with ID {keyId} has expired");
                    }
                }

                // Get private key
                var privateKey = await _privateKeyStorage.GetPrivateKeyAsync(keyId);
                // Storage returns null for a missing key, an expired key or any read failure, so
                // all three end in this one exception.
                if (string.IsNullOrEmpty(privateKey))
                {
                    throw new InvalidOperationException($"Private key for API key ID {keyId} not found");
                }

                // Decrypt API key
                return await _rsaEncryptionService.DecryptAsync(apiKeyInfo.EncryptedApiKey, privateKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve and decrypt API key with ID {KeyId}", keyId);
                throw;
            }
        }

        /// <summary>
        /// Check if API key is valid (not expired and not rotated)
        /// </summary>
        /// <param name="keyId">API key ID</param>
        /// <returns>Whether the key is valid</returns>
        public async Task<bool> IsApiKeyValidAsync(string keyId)
        {
            // This method does not catch anything: repository errors reach the caller and are not
            // turned into false.
            var apiKeyInfo = await _apiKeyRepository.GetApiKeyInfoAsync(keyId);
            if (apiKeyInfo == null)
            {
                return false;
            }

            // Check if rotated
            if (apiKeyInfo.IsRotated)
            {
                // A rotated key is invalid even if it has not expired yet.
                return false;
            }

            // Check if expired
            if (apiKeyInfo.ExpiresAt.HasValue)
            {
                return !_rsaEncryptionService.IsKeyExpired(apiKeyInfo.ExpiresAt.Value);
            }

            // A record with no expiry is treated as invalid, not as never expiring.
            return false;
        }
    }

    /// <summary>
    /// This type shadows System.Collections.Generic.KeyNotFoundException inside this namespace.
    /// It derives from the framework type, so callers catching that one catch it too.
    /// </summary>
    public class KeyNotFoundException : System.Collections.Generic.KeyNotFoundException
    {
        public KeyNotFoundException(string message) : base(message)
        {
        }
    }
}
