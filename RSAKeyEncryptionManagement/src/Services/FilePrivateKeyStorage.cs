using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Interfaces;
using System.Text.Json;

namespace RSAKeyEncryptionManagement.Services
{
    public class FilePrivateKeyStorage : IPrivateKeyStorage
    {
        private readonly string _keyStoragePath;
        private readonly ILogger<FilePrivateKeyStorage> _logger;
        private readonly IDataProtectionProvider _dataProtectionProvider;

        // File-based private key storage service implementation
        public FilePrivateKeyStorage(IConfiguration configuration, ILogger<FilePrivateKeyStorage> logger,
            IDataProtectionProvider dataProtectionProvider)
        {
            // Without a configured path, keys are kept in private_keys under the application base
            // directory.
            _keyStoragePath = configuration["PrivateKeyStorage:FilePath"] ??
                              Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "private_keys");
            _logger = logger;
            _dataProtectionProvider = dataProtectionProvider;

            // Ensure storage directory exists
            if (!Directory.Exists(_keyStoragePath))
            {
                // The directory is created once, when the object is built. If it is deleted later,
                // writes will fail.
                Directory.CreateDirectory(_keyStoragePath);
            }
        }

        /// <summary>
        /// Store private key to file
        /// </summary>
        /// <param name="keyId">RSA key ID used to identify the key pair</param>
        /// <param name="privateKey">RSA private key for decryption (asymmetric encryption key pair)</param>
        /// <param name="expiresAt">Private key expiration timestamp</param>
        /// <returns>Task object</returns>
        public async Task StorePrivateKeyAsync(string keyId, string privateKey, DateTime expiresAt)
        {
            try
            {
                // Encrypt private key
                var protector = _dataProtectionProvider.CreateProtector("PrivateKeyProtection");
                // The purpose string must match the one used in GetPrivateKeyAsync. Unprotect also
                // needs the same Data Protection key ring.
                var encryptedPrivateKey = protector.Protect(privateKey);

                var keyData = new KeyData
                {
                    PrivateKey = encryptedPrivateKey,
                    ExpiresAt = expiresAt
                };

                string filePath = GetKeyFilePath(keyId);
                string json = JsonSerializer.Serialize(keyData);
                // This overwrites any existing file for the same id.
                await File.WriteAllTextAsync(filePath, json);

                _logger.LogInformation($"Private key for ID {keyId} stored successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to store private key for ID {keyId}");
                throw;
            }
        }

        /// <summary>
        /// Retrieve private key from file
        /// </summary>
        /// <param name="keyId">RSA key ID</param>
        /// <returns>RSA private key</returns>
        public async Task<string?> GetPrivateKeyAsync(string keyId)
        {
            try
            {
                string filePath = GetKeyFilePath(keyId);

                if (!File.Exists(filePath))
                {
                    _logger.LogWarning($"Private key file for ID {keyId} not found");
                    return null;
                }

                string json = await File.ReadAllTextAsync(filePath);
                // A file holding only null deserializes to null. The ! operator then leads to an
                // exception, which the catch below turns into a null return.
                KeyData? keyData = JsonSerializer.Deserialize<KeyData>(json);

                // Check if expired
                if (DateTime.UtcNow > keyData!.ExpiresAt)
                {
                    _logger.LogWarning($"Private key for ID {keyId} has expired");
                    return null;
                }

                // Decrypt private key
                var protector = _dataProtectionProvider.CreateProtector("PrivateKeyProtection");
                return protector.Unprotect(keyData.PrivateKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to retrieve private key for ID {keyId}");
                // A file that is missing, expired, corrupt or cannot be decrypted all return null
                // here.
                return null;
            }
        }

        /// <summary>
        /// Remove private key file from storage
        /// </summary>
        /// <param name="keyId">RSA key ID</param>
        /// <returns>Task object</returns>
        public async Task RemovePrivateKeyAsync(string keyId)
        {
            try
            {
                string filePath = GetKeyFilePath(keyId);

                // A missing file is skipped without error.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation($"Private key for ID {keyId} removed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to remove private key for ID {keyId}");
                throw;
            }
        }

        /// <summary>
        /// Get key file path
        /// </summary>
        /// <param name="keyId">RSA key ID</param>
        /// <returns>Key file path</returns>
        private string GetKeyFilePath(string keyId)
        {
            // The keyId is used as the file name without checking it. An id with path separators
            // would point outside the storage directory.
            return Path.Combine(_keyStoragePath, $"{keyId}.key");
        }

        /// <summary>
        /// This is the JSON shape on disk. Renaming its properties would make existing files
        /// unreadable.
        /// </summary>
        private class KeyData
        {
            public string PrivateKey { get; set; } = null!;

            public DateTime ExpiresAt { get; set; }
        }
    }
}
