using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RSAKeyEncryptionManagement.Database;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Models;

namespace RSAKeyEncryptionManagement.Services
{
    public class ApiKeyRepository : IApiKeyRepository
    {
        private readonly ApiKeyDbContext _dbContext;
        private readonly ILogger<ApiKeyRepository> _logger;

        public ApiKeyRepository(ApiKeyDbContext dbContext, ILogger<ApiKeyRepository> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        public async Task SaveApiKeyInfoAsync(ApiKeyInfo apiKeyInfo)
        {
            try
            {
                // The record is tracked and saved in one step, so a duplicate ClientKeyApiId fails
                // on save.
                _dbContext.ApiKeys.Add(apiKeyInfo);
                await _dbContext.SaveChangesAsync();
                _logger.LogInformation($"API key info with ID {apiKeyInfo.ClientKeyApiId} saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to save API key info with ID {apiKeyInfo.ClientKeyApiId}");
                throw;
            }
        }

        public async Task<ApiKeyInfo?> GetApiKeyInfoAsync(string keyId)
        {
            try
            {
                // ToString is called on the converted id inside the query. Whether it translates
                // to SQL depends on how ClientKeyApiId is mapped.
                return await _dbContext.ApiKeys.FirstOrDefaultAsync(k => k.ClientKeyApiId.ToString() == keyId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve API key info with ID {KeyId}", keyId);
                throw;
            }
        }

        public async Task<IEnumerable<ApiKeyInfo>> GetAllApiKeysAsync()
        {
            try
            {
                return await _dbContext.ApiKeys.ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve all API keys");
                throw;
            }
        }

        public async Task<IEnumerable<ApiKeyInfo>> GetExpiredApiKeysAsync()
        {
            try
            {
                var now = DateTime.UtcNow;
                // Records with a null ExpiresAt never match, because a comparison with null is not
                // true.
                return await _dbContext.ApiKeys.Where(k => k.ExpiresAt < now).ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve expired API keys");
                throw;
            }
        }

        public async Task UpdateApiKeyInfoAsync(ApiKeyInfo apiKeyInfo)
        {
            try
            {
                // Update marks all properties as modified, so the record passed in must be
                // complete.
                _dbContext.ApiKeys.Update(apiKeyInfo);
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
                var keyInfo = await _dbContext.ApiKeys.FirstOrDefaultAsync(k => k.ClientKeyApiId.ToString() == keyId);
                if (keyInfo != null)
                {
                    _dbContext.ApiKeys.Remove(keyInfo);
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
