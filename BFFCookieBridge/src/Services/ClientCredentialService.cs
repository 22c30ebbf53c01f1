/*
 * Manages stored credentials for external APIs, one active and unrevoked ClientApiCredential row
 * per API code. DoPrivatePublicKeyRotationAsync gets a fresh RSA key pair and passes it to
 * StoreRsaEncryptionKey, which first marks any current row for that code through raw SQL and then
 * stages a new row holding a random token encrypted with the new public key. StoreRsaEncryptionKey
 * only stages the new entity, so a SaveChangesAsync call must follow it.
 * UpdateApplicationEncryptionKey swaps in a new encrypted key and expiry on the active row, and
 * the lookup methods filter rows by code and by their active and revoked flags.
 */
using BFFCookieBridge.DataContext;
using BFFCookieBridge.Encryptions.EncryptionServices;
using BFFCookieBridge.Encryptions.RsaEncryption;
using BFFCookieBridge.Entities;
using BFFCookieBridge.Helpers;
using BFFCookieBridge.Interfaces;
using BFFCookieBridge.Responses;
using Dapper;
using Hangfire.Logging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace BFFCookieBridge.Services
{
    public class ClientCredentialService : IClientCredentialService
    {
        private readonly ApplicationContext _context;
        private readonly IRsaEncryption _iRsaEncryption;
        /// <summary>
        /// Supplies MerchantCode and EncryptionKeyExpires, which is added as a number of months
        /// when no expiry is given.
        /// </summary>
        private readonly AppSettings _appSettings;
        public ClientCredentialService(
            ApplicationContext context,
            IRsaEncryption iRsaEncryption, 
            IOptions<AppSettings> appSettings)
        {
            _context = context;
            _iRsaEncryption = iRsaEncryption;
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Returns true only when both key halves are non-null and the save writes at least one
        /// row; this save is what persists the entity that StoreRsaEncryptionKey stages.
        /// </summary>
        public async Task<bool> DoPrivatePublicKeyRotationAsync(string externalApiCode, string externalApiName)
        {
            var (priv, pub) = _iRsaEncryption.GenerateKeys();
            if (priv!= null && pub!= null) 
            {
                await StoreRsaEncryptionKey(externalApiCode, externalApiName, pub, priv);
                var affected = await _context.SaveChangesAsync();
                return affected > 0;
            }
            return false;
        }

        public async Task<ClientApiCredential> UpdateApplicationEncryptionKey(ClientSecretPackageResponse request, CancellationToken cancellationToken = default)
        {
            var existing= await _context.Set<ClientApiCredential>().FirstOrDefaultAsync(m=> m.Code == request.ApiCode && m.IsActive && !m.IsRevoked, cancellationToken);
            if (existing != null) 
            {
                // The query above tracks the loaded row, so a fresh object is built that copies
                // the identity, name, code, public key and creation data. Only the encrypted key,
                // expiry and update stamps change, and LastUpdatedBy takes the record's own Name.
                existing = new ClientApiCredential
                {
                    ClientKeyApiId = existing.ClientKeyApiId,
                    EncryptedApiKey = request.ApiSecretKey,
                    Name = existing.Name,
                    Url = existing.Url,
                    Code = existing.Code,
                    MerchantCode = existing.MerchantCode,
                    PublicKey = existing.PublicKey,
                    CreatedAt = existing.CreatedAt,
                    IsRevoked = false,
                    IsActive = true,
                    ExpiresAt = request.ExpiresAt ?? DateTime.UtcNow.AddMonths(_appSettings.EncryptionKeyExpires),

                    LastUpdatedAt = DateTime.UtcNow,
                    LastUpdatedBy = existing.Name ,
                    CreatedBy = existing.CreatedBy ,
                    AuthTypeId = existing.AuthTypeId 
                    
                };
                // EF Core refuses to attach a second instance with the same key while another is
                // tracked, so Update would throw unless the loaded instance is detached first.
                var tracked = _context.Set<ClientApiCredential>().Local.FirstOrDefault(m => m.ClientKeyApiId == existing.ClientKeyApiId);
                if (tracked != null) _context.Entry(tracked).State = EntityState.Detached;
                _context.Set<ClientApiCredential>().Update(existing);
                await _context.SaveChangesAsync(cancellationToken);
                return existing;
            }
            // Callers get null when no active, unrevoked row exists for the code.
            return null;
        }
        public async Task<ClientApiCredential> StoreRsaEncryptionKey(
            string externalApiCode, 
            string externalApiName, 
            string publicKey, string privateKey,
            string externalApiSecretKey= null, string externalApiPublicKey= null,
            DateTime? expiresAt = null, CancellationToken cancellationToken = default)
        {

            // Read without tracking, so only the raw SQL below touches the old row and the change
            // tracker stays free for the new entity.
            var existingKey = await _context.ClientKeyApi.AsNoTracking().FirstOrDefaultAsync(m => m.Code == externalApiCode && m.IsActive && !m.IsRevoked, cancellationToken);
            if (existingKey != null)
            {
                var clientKeyApiId = existingKey.ClientKeyApiId;
                var isRevoked = true;
                var lastUpdatedAt = DateTime.UtcNow;

                var parameters = new[]
                {
                    new SqliteParameter("@IsRevoked", isRevoked),
                    new SqliteParameter("@LastUpdatedAt", lastUpdatedAt),
                    new SqliteParameter("@LastUpdatedBy", externalApiName),
                    new SqliteParameter("@Id", clientKeyApiId.Value)
                };

               // ExecuteSqlRawAsync runs at once, outside the change tracker, so the old row has
               // already changed even if the later SaveChangesAsync never runs or fails.
               await _context.Database.ExecuteSqlRawAsync(
                    "UPDATE ClientApiCredential SET IsRevoked = @IsRevoked, IsActive = @IsRevoked,  LastUpdatedAt = @LastUpdatedAt, LastUpdatedBy = @LastUpdatedBy WHERE Id = @Id",
                    parameters
                );
            }
            // The new API key is a random token, upper-cased, then encrypted with the newly
            // generated public key.
            var encryptedString = _iRsaEncryption.EncryptString(RandomTokenString().ToUpperInvariant(), publicKey);
            var clientKey = new ClientKeyApiId(Guid.NewGuid());
             var entity = new ClientApiCredential
            {
                ClientKeyApiId = clientKey,
               EncryptedApiKey = encryptedString,
                Name= externalApiName,
                Url = privateKey,
                Code = externalApiCode,
                MerchantCode = _appSettings.MerchantCode,
                PublicKey = publicKey,
                CreatedAt = DateTime.UtcNow,
                IsRevoked = false,
                IsActive = true,
                ExpiresAt = expiresAt ?? DateTime.UtcNow.AddMonths(_appSettings.EncryptionKeyExpires),
                LastUpdatedAt = null,
                LastUpdatedBy = null,
                CreatedBy = "System Application",
                AuthTypeId = 2
            };

            // AddAsync only stages the insert, and nothing is written until the caller saves.
            await _context.Set<ClientApiCredential>().AddAsync(entity, cancellationToken);
            return entity;
        }

        private static string RandomTokenString()
        {
            using var rng = RandomNumberGenerator.Create();
            var randomBytes = new byte[64];
            rng.GetBytes(randomBytes);
            // 64 bytes encode to 88 Base64 characters ending in "==". Once padding, '+' and '/'
            // are stripped, the token has at most 86 characters, and its exact length depends on
            // how many '+' and '/' appear.
            return Convert.ToBase64String(randomBytes).Replace("=", string.Empty).Replace("+", string.Empty).Replace("/", string.Empty);
        }


        /// <summary>
        /// Turns a missing credential into a KeyNotFoundException instead of returning null.
        /// </summary>
        public async Task<ClientApiCredential> GetClientConfigAsync(string serviceCode) =>
            await GetActiveClientApiCredentialAsync(serviceCode)
            ?? throw new KeyNotFoundException($"No active credential for service code {serviceCode}");

        public async Task<ClientApiCredential> GetActiveClientApiCredentialAsync(string externalApiCode, CancellationToken cancellationToken = default)
        {
            return await _context.ClientKeyApi.Where(k => k.Code == externalApiCode && k.IsActive && !k.IsRevoked).FirstOrDefaultAsync(cancellationToken);
        }
        public async Task<List<ClientApiCredential>> GetAllActiveClientApiCredentialAsync(CancellationToken cancellationToken = default)
        {
            // Filters only on IsActive, so unlike the single-code lookup it does not exclude rows
            // flagged as revoked.
            return await _context.ClientKeyApi.Where(k => k.IsActive).ToListAsync(cancellationToken);
        }

    }

}
