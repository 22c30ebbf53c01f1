/*
 * Stores and reads ClientApiCredential records through the ClientKeyApi set of an Entity Framework
 * Core context. Each method does its database work inside a try block that logs the failure and
 * rethrows the original exception. Single-record methods take a string id, parse it as a Guid and
 * wrap it in ClientKeyApiId. Save, update and delete each call SaveChangesAsync at once, so every
 * call commits on its own. The one injected context is shared by all calls on an instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BFFCookieBridge.DataContext;
using BFFCookieBridge.Entities;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Models;

namespace RSAKeyEncryptionManagement.Services
{
    public class ApiKeyRepository : IApiKeyRepository
    {
        /// <summary>
        /// Both list queries leave out AsNoTracking, unlike GetApiKeyInfoAsync. Entities they load
        /// can stay attached to this shared context for its lifetime.
        /// </summary>
        private readonly ApplicationContext _dbContext;
        private readonly ILogger<ApiKeyRepository> _logger;

        public ApiKeyRepository(ApplicationContext dbContext, ILogger<ApiKeyRepository> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        public async Task SaveApiKeyInfoAsync(ClientApiCredential apiKeyInfo)
        {
            try
            {
                // The record is tracked and saved in one step, so a duplicate ClientKeyApiId fails
                // on save.
                _dbContext.ClientKeyApi.Add(apiKeyInfo);
                await _dbContext.SaveChangesAsync();
                // The message is built with interpolation, so the id is logged as text inside the
                // message and not as a structured property.
                _logger.LogInformation($"API key info with ID {apiKeyInfo.ClientKeyApiId} saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to save API key info with ID {apiKeyInfo.ClientKeyApiId}");
                throw;
            }
        }

        public async Task<ClientApiCredential?> GetApiKeyInfoAsync(string keyId)
        {
            try
            {
                // A keyId that is no Guid finds nothing. The record is read untracked, so an update
                // may attach a new instance with the same id.
                return Guid.TryParse(keyId, out var id)
                    ? await _dbContext.ClientKeyApi.AsNoTracking().FirstOrDefaultAsync(k => k.ClientKeyApiId == new ClientKeyApiId(id))
                    : null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve API key info with ID {KeyId}", keyId);
                throw;
            }
        }

        public async Task<IEnumerable<ClientApiCredential>> GetAllApiKeysAsync()
        {
            try
            {
                // The whole table is loaded with no filter or paging. An empty table gives an
                // empty list, not null.
                return await _dbContext.ClientKeyApi.ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve all API keys");
                throw;
            }
        }

        public async Task<IEnumerable<ClientApiCredential>> GetExpiredApiKeysAsync()
        {
            try
            {
                // The cutoff is read once per call in UTC, which matches the DateTime.UtcNow
                // values that ApiKeyManager writes into ExpiresAt.
                var now = DateTime.UtcNow;
                // Records with a null ExpiresAt never match, because a comparison with null is not
                // true.
                return await _dbContext.ClientKeyApi.Where(k => k.ExpiresAt < now).ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve expired API keys");
                throw;
            }
        }

        public async Task UpdateApiKeyInfoAsync(ClientApiCredential apiKeyInfo)
        {
            try
            {
                // Update marks all properties as modified, so the record passed in must be
                // complete.
                _dbContext.ClientKeyApi.Update(apiKeyInfo);
                await _dbContext.SaveChangesAsync();
                _logger.LogInformation($"API key info with ID {apiKeyInfo.ClientKeyApiId} updated successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update API key info with ID {apiKeyInfo.ClientKeyApiId}");
                throw;
            }
        }

        public async Task DeleteApiKeyInfoAsync(string keyId)
        {
            try
            {
                // A missing id is ignored without error, so deleting twice is harmless.
                var keyInfo = Guid.TryParse(keyId, out var id)
                    ? await _dbContext.ClientKeyApi.FirstOrDefaultAsync(k => k.ClientKeyApiId == new ClientKeyApiId(id))
                    : null;
                // A keyId that does not parse as a Guid also leaves keyInfo null and reaches this
                // check.
                if (keyInfo != null)
                {
                    _dbContext.ClientKeyApi.Remove(keyInfo);
                    // Remove needs an entity the context tracks. That is why this lookup, unlike
                    // GetApiKeyInfoAsync, keeps change tracking on.
                    await _dbContext.SaveChangesAsync();
                    _logger.LogInformation($"API key info with ID {keyId} deleted successfully");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to delete API key info with ID {keyId}");
                throw;
            }
        }
    }
}
