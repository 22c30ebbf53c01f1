/*
 * Checks that the AES encryptor and decryptor round-trip through both decrypt overloads and that
 * damaged cipher text fails. Then checks that the file private key store returns a live key, hides
 * an expired one and forgets a removed one.
 */
using BFFCookieBridge.Encryptions.AESEncryption;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Services;
using System.Security.Cryptography;

namespace BFFCookieBridge.Tests;

public class EncryptionTests(BffFactory factory) : IClassFixture<BffFactory>
{
    [Fact]
    public void AesEncryptThenBothDecryptOverloadsGiveTheTextBack()
    {
        var decryptor = factory.Get<IDecryptor>();
        var result = factory.Get<IEncryptor>().Encrypt("hello aes");

        Assert.Equal("hello aes", decryptor.Decrypt(result));
        Assert.Equal("hello aes", decryptor.Decrypt(result.EncryptedData, result.Key));
        // Drops the last byte of the decoded cipher text and re-encodes it; decryption must throw
        // rather than return text.
        var cutShort = Convert.ToBase64String(Convert.FromBase64String(result.EncryptedData)[..^1]);
        Assert.Throws<CryptographicException>(() => decryptor.Decrypt(cutShort, result.Key));
    }

    [Fact]
    public async Task FileStorageKeepsPrivateKeysUntilExpiryOrRemoval()
    {
        // IsType also confirms that the default configuration selected the file store.
        var storage = Assert.IsType<FilePrivateKeyStorage>(factory.Get<IPrivateKeyStorage>());
        await storage.StorePrivateKeyAsync("live", "private-1", DateTime.UtcNow.AddDays(1));
        await storage.StorePrivateKeyAsync("expired", "private-2", DateTime.UtcNow.AddDays(-1));

        Assert.Equal("private-1", await storage.GetPrivateKeyAsync("live"));
        Assert.Null(await storage.GetPrivateKeyAsync("expired"));
        await storage.RemovePrivateKeyAsync("live");
        Assert.Null(await storage.GetPrivateKeyAsync("live"));
    }
}
