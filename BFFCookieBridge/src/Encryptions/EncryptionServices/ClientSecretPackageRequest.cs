/*
 * Immutable request holding a client's API code, secret and public keys, expiry and a revocation
 * flag that defaults to false.
 */
namespace BFFCookieBridge.Encryptions.EncryptionServices;

public sealed record ClientSecretPackageRequest
{
    public string? ApiCode { get; init; }
    public string? ApiSecretKey { get; init; }
    public string? ApiPublicKey { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public bool IsRevoked { get; init; } = false;
}
