/*
 * Drives the API key endpoints over HTTP, and the key repository directly, against one shared test
 * host. The first test creates a key, checks that it verifies and decrypts back, then rotates it:
 * the new id takes over and the old one stops verifying. It also checks a 404 for rotating an
 * unknown id, false for a non-GUID id, and 400 when no key is sent. The second test saves an
 * expired record next to a live one and checks listing, expiry filtering and deletion.
 */
using BFFCookieBridge.Responses;
using RSAKeyEncryptionManagement.Interfaces;
using System.Net;
using System.Net.Http.Json;

namespace BFFCookieBridge.Tests;

public class ApiKeyTests(BffFactory factory) : IClassFixture<BffFactory>
{
    private const string ApiKeys = "api/v1/ApiKeys";

    [Fact]
    public async Task CreateVerifyRotateAndReadBack()
    {
        var client = factory.CreateClient();

        var created = await (await client.PostAsJsonAsync(ApiKeys, new { apiKey = "secret-one", purpose = "payments" }))
            .Content.ReadFromJsonAsync<ApiKeyResponse>();
        Assert.True(Guid.TryParse(created!.KeyId, out _));
        Assert.Equal("payments", created.Purpose);
        Assert.True(await client.GetFromJsonAsync<bool>($"{ApiKeys}/{created.KeyId}/verify"));
        // Checks that the stored key decrypts to the submitted text, going through the service
        // rather than an endpoint.
        Assert.Equal("secret-one", await factory.Get<IApiKeyManager>().GetDecryptedApiKeyAsync(created.KeyId));

        var rotated = await (await client.PostAsJsonAsync($"{ApiKeys}/{created.KeyId}/rotate", new { newApiKey = "secret-two" }))
            .Content.ReadFromJsonAsync<ApiKeyResponse>();
        Assert.True(Guid.TryParse(rotated!.KeyId, out _));
        Assert.NotEqual(created.KeyId, rotated.KeyId);
        // Rotation carries the purpose over to the new record.
        Assert.Equal("payments", rotated.Purpose);
        Assert.False(await client.GetFromJsonAsync<bool>($"{ApiKeys}/{created.KeyId}/verify"));
        Assert.True(await client.GetFromJsonAsync<bool>($"{ApiKeys}/{rotated.KeyId}/verify"));
        Assert.Equal("secret-two", await factory.Get<IApiKeyManager>().GetDecryptedApiKeyAsync(rotated.KeyId));

        var unknown = await client.PostAsJsonAsync($"{ApiKeys}/{Guid.NewGuid()}/rotate", new { newApiKey = "x" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.False(await client.GetFromJsonAsync<bool>($"{ApiKeys}/not-a-guid/verify"));
        var noKey = await client.PostAsJsonAsync(ApiKeys, new { purpose = "payments" });
        Assert.Equal(HttpStatusCode.BadRequest, noKey.StatusCode);
    }

    [Fact]
    public async Task RepositoryListsExpiredRecordsAndDeletesTwiceHarmlessly()
    {
        var repository = factory.Get<IApiKeyRepository>();
        var live = await factory.Get<IApiKeyManager>().CreateApiKeyAsync("live", "reports");
        var expired = BffFactory.Credential("OLD", "old", DateTime.UtcNow.AddDays(-1));
        await repository.SaveApiKeyInfoAsync(expired);

        var all = (await repository.GetAllApiKeysAsync()).Select(k => k.ClientKeyApiId).ToList();
        Assert.Contains(live.ClientKeyApiId, all);
        Assert.Contains(expired.ClientKeyApiId, all);
        var expiredIds = (await repository.GetExpiredApiKeysAsync()).Select(k => k.ClientKeyApiId).ToList();
        // Exact equality requires that no other record in this fixture's database, including keys
        // from the other test in this class, counts as expired.
        Assert.Equal([expired.ClientKeyApiId], expiredIds);

        var keyId = expired.ClientKeyApiId.ToString();
        await repository.DeleteApiKeyInfoAsync(keyId);
        // Deleting an id that is already gone must not throw.
        await repository.DeleteApiKeyInfoAsync(keyId);
        Assert.Null(await repository.GetApiKeyInfoAsync(keyId));
        Assert.NotNull(await repository.GetApiKeyInfoAsync(live.ClientKeyApiId.ToString()));
    }
}
