/*
 * Immutable response returning a client's API code, keys, server IP, access key and expiry, with
 * every property optional and init-only.
 */
namespace BFFCookieBridge.Encryptions.EncryptionServices;

public sealed record ClientSecretPackageResponse
{
    public string? ApiCode { get; init; }
    public string? ApiSecretKey { get; init; }
    public string? ApiServerIp { get; init; }
    public string? AccessKey { get; init; }
    public string? ApiPublicKey { get; init; }
    public DateTime? ExpiresAt { get; init; }
}
