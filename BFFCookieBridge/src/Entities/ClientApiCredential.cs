/*
 * Defines a client API credential entity, mapped through data annotations to the
 * ClientApiCredential table in the CookieBridge schema and keyed by a Guid wrapped in the
 * ClientKeyApiId record. Instances come from either the positional constructor or the empty one,
 * and in both cases an object initializer must supply the required properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BFFCookieBridge.Entities
{
    [Table("ClientApiCredential", Schema = "CookieBridge")]
    public sealed class ClientApiCredential
    {
        /// <summary>
        /// This constructor is not marked SetsRequiredMembers, so any call to it still needs an
        /// object initializer that sets every required property, including CreatedBy, which no
        /// parameter covers.
        /// </summary>
        public ClientApiCredential(
            ClientKeyApiId id
            , string apiSecretKey
            , string name
            , string url
            , string code
            , string merchantCode
            , string publicKey
            , DateTime createdOnUtc
            , bool isRevoked
            , bool isActive
            , int authTypeId
            , DateTime? expiresAt = null
            , DateTime? lastUpdatedAt = null
            , string? lastUpdatedBy = null
            )
        {
            ClientKeyApiId = id;
            // The apiSecretKey argument is stored unchanged in EncryptedApiKey; nothing in this
            // constructor encrypts it.
            EncryptedApiKey = apiSecretKey;
            Name = name;
            Url = url;
            Code = code;
            MerchantCode = merchantCode;
            PublicKey = publicKey;
            CreatedAt = createdOnUtc;
            IsRevoked = isRevoked;
            IsActive = isActive;
            ExpiresAt = expiresAt;
            LastUpdatedAt = lastUpdatedAt;
            LastUpdatedBy = lastUpdatedBy;
            AuthTypeId = authTypeId;
        }

        public ClientApiCredential() { }

        public required ClientKeyApiId ClientKeyApiId { get; init; }
        public required string EncryptedApiKey { get; init; }
        public required string Name { get; init; }
        public required string Url { get; init; }
        public required string Code { get; init; }
        public required string PublicKey { get; init; }
        public required DateTime CreatedAt { get; init; } = DateTime.UtcNow;
        public DateTime? ExpiresAt { get; init; }
        public required bool IsRevoked { get; init; }
        public required bool IsActive { get; init; }
        public bool IsRotated { get; init; }
        public string? Purpose { get; init; }
        public string? RotatedToKeyId { get; init; }
        public DateTime? LastUpdatedAt { get; init; }
        public required string CreatedBy { get; init; }
        public string? LastUpdatedBy { get; init; }
        public required string MerchantCode { get; init; }
        public required int AuthTypeId { get; init; }
    }

    /// <summary>
    /// Record equality compares the wrapped Guid, so two ids with the same Value are equal.
    /// </summary>
    public sealed record ClientKeyApiId(Guid Value)
    {
        public static ClientKeyApiId New() => new(Guid.NewGuid());

        /// <summary>
        /// Returns only the Guid text instead of the record's default property listing.
        /// </summary>
        public override string ToString() => Value.ToString();
    }
}
