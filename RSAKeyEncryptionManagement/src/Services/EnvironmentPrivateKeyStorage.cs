/*
 * Keeps each RSA private key in a machine-level environment variable, named by the prefix plus the
 * key id. The variable holds JSON with the data-protected key and its expiry. Store protects and
 * serializes the key, Get reverses that after an expiry check, and Remove clears the variable.
 * Store and Get must use the same protector purpose string, or unprotecting fails. Get reports
 * every failure as null, while Store and Remove log and rethrow.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Models;
using System.Text.Json;

namespace RSAKeyEncryptionManagement.Services
{
    public class EnvironmentPrivateKeyStorage : IPrivateKeyStorage
    {
        private readonly ILogger<EnvironmentPrivateKeyStorage> _logger;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly string _keyPrefix;

        public EnvironmentPrivateKeyStorage(
            IConfiguration configuration,
            ILogger<EnvironmentPrivateKeyStorage> logger,
            IDataProtectionProvider dataProtectionProvider)
        {
            _logger = logger;
            _dataProtectionProvider = dataProtectionProvider;
            // Without this setting the prefix falls back to the default, so key id "abc" maps to
            // the variable RSA_PRIVATE_KEY_abc.
            _keyPrefix = configuration["PrivateKeyStorage:EnvVarPrefix"] ?? "RSA_PRIVATE_KEY_";
        }

        public async Task StorePrivateKeyAsync(string keyId, string privateKey, DateTime expiresAt)
        {
            try
            {
                // Encrypt and store private key
                var protector = _dataProtectionProvider.CreateProtector("PrivateKeyProtection");
                var encryptedPrivateKey = protector.Protect(privateKey);

                var keyData = new KeyData
                {
                    PrivateKey = encryptedPrivateKey,
                    ExpiresAt = expiresAt
                };

                var json = JsonSerializer.Serialize(keyData);
                var envVarName = GetEnvironmentVariableName(keyId);
                // Get reads from the same Machine target, so the two targets must stay in step or
                // stored keys are never found.
                Environment.SetEnvironmentVariable(envVarName, json, EnvironmentVariableTarget.Machine);

                _logger.LogInformation($"Private key for ID {keyId} stored in environment variable");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to store private key for ID {keyId} in environment variable");
                throw;
            }
        }

        public async Task<string?> GetPrivateKeyAsync(string keyId)
        {
            try
            {
                var envVarName = GetEnvironmentVariableName(keyId);
                var json = Environment.GetEnvironmentVariable(envVarName, EnvironmentVariableTarget.Machine);
                // A missing or empty variable means the key was never stored or was removed;
                // returning null leaves the decision to the caller.
                if (string.IsNullOrEmpty(json))
                {
                    _logger.LogWarning($"Environment variable for private key ID {keyId} not found");
                    return null;
                }

                // Malformed JSON throws here and reaches the catch, which turns it into null.
                var keyData = JsonSerializer.Deserialize<KeyData>(json)!;

                // Check if expired
                if (DateTime.UtcNow > keyData.ExpiresAt)
                {
                    // The check uses UtcNow and a strict greater-than, so ExpiresAt is read as
                    // UTC, and a key at exactly its expiry instant is still returned.
                    _logger.LogWarning($"Private key for ID {keyId} has expired");
                    return null;
                }

                // Decrypt private key
                var protector = _dataProtectionProvider.CreateProtector("PrivateKeyProtection");
                // Unprotect throws if the payload was altered or was protected under another
                // purpose or key ring; the catch then yields null.
                return protector.Unprotect(keyData.PrivateKey!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to retrieve private key for ID {keyId} from environment variable");
                return null;
            }
        }

        public async Task RemovePrivateKeyAsync(string keyId)
        {
            try
            {
                var envVarName = GetEnvironmentVariableName(keyId);
                // A null value deletes the variable rather than storing an empty string.
                Environment.SetEnvironmentVariable(envVarName, null, EnvironmentVariableTarget.Machine);
                _logger.LogInformation($"Environment variable for private key ID {keyId} removed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to remove environment variable for private key ID {keyId}");
                throw;
            }
        }

        /// <summary>
        /// The id is appended unchanged, so it must itself be valid inside a variable name.
        /// </summary>
        private string GetEnvironmentVariableName(string keyId)
        {
            // Use key prefix and key ID in combination, ensuring valid environment variable names
            return $"{_keyPrefix}{keyId}";
        }
    }
}
