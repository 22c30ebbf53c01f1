/*
 * Tests the Manager forwarding endpoint end to end, and the credential rotation service. The
 * forwarding test seeds a credential and builds a sign-in cookie with the host's own ticket
 * format. It sends requests that name the service in the XI header, then checks what the
 * downstream handler received: URL, body, length, bearer token from the cookie claim and the
 * stored API key. It also checks an unknown code, a missing cookie and a downstream status passed
 * through. The rotation test checks revocation, the active lookup and the secret update.
 */
using BFFCookieBridge.DataContext;
using BFFCookieBridge.Encryptions.EncryptionServices;
using BFFCookieBridge.Interfaces;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RSAKeyEncryptionManagement.Interfaces;
using System.Net;
using System.Security.Claims;
using System.Text;

namespace BFFCookieBridge.Tests;

public class ServiceCredentialTests(BffFactory factory) : IClassFixture<BffFactory>
{
    [Fact]
    public async Task ForwardsSignedInCallWithBearerTokenAndApiKey()
    {
        var context = factory.Get<ApplicationContext>();
        context.ClientKeyApi.Add(BffFactory.Credential("ORDERS", "downstream-key-1", null));
        await context.SaveChangesAsync();
        // The named options of the Cookies scheme hold the cookie name and ticket protector the
        // running host uses, so a ticket protected here is accepted as a signed-in user.
        var cookieOptions = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>()
            .Get(CookieAuthenticationDefaults.AuthenticationScheme);
        // The BearerToken claim supplies the token the BFF sends downstream as a Bearer
        // authorization header.
        var user = new ClaimsPrincipal(new ClaimsIdentity([new Claim("BearerToken", "token-1")], "Cookies"));
        var cookie = $"{cookieOptions.Cookie.Name}={cookieOptions.TicketDataFormat.Protect(new AuthenticationTicket(user, "Cookies"))}";
        var client = factory.CreateClient();

        HttpRequestMessage Forward(HttpMethod method, string serviceCode, string? signIn)
        {
            var request = new HttpRequestMessage(method, "api/v1/Manager/orders/42?x=1");
            request.Headers.Add("XI", serviceCode);
            if (signIn != null) request.Headers.Add("Cookie", signIn);
            if (method == HttpMethod.Post) request.Content = new StringContent("{\"item\":\"book\"}", Encoding.UTF8, "application/json");
            return request;
        }

        var response = await client.SendAsync(Forward(HttpMethod.Post, "ORDERS", cookie));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("{\"from\":\"downstream\"}", await response.Content.ReadAsStringAsync());
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        var sent = factory.Downstream.Request!;
        Assert.Equal("http://downstream.test/api/orders/42?x=1", sent.RequestUri!.ToString());
        Assert.Equal("{\"item\":\"book\"}", factory.Downstream.Body);
        // 15 is the UTF-8 byte count of {"item":"book"}, so the forwarded content must carry an
        // exact length.
        Assert.Equal(15, sent.Content!.Headers.ContentLength);
        Assert.Equal("Bearer token-1", sent.Headers.Authorization!.ToString());
        Assert.Equal("downstream-key-1", sent.Headers.GetValues("X-Api-Key").Single());

        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Forward(HttpMethod.Get, "ORDERS", cookie))).StatusCode);
        Assert.Equal(HttpMethod.Get, factory.Downstream.Request!.Method);
        // An unknown service code gives 400, with the code named in the message.
        var invalid = await client.SendAsync(Forward(HttpMethod.Get, "NOPE", cookie));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("Invalid service code: NOPE", await invalid.Content.ReadAsStringAsync());
        // Without the cookie, the login redirect is replaced by the 401 that Program sets.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Forward(HttpMethod.Get, "ORDERS", null))).StatusCode);

        // These settings persist on the shared handler; the downstream 404 must reach the caller
        // even with a non-JSON media type.
        factory.Downstream.Status = HttpStatusCode.NotFound;
        factory.Downstream.MediaType = "application/octet-stream";
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(Forward(HttpMethod.Get, "ORDERS", cookie))).StatusCode);
    }

    [Fact]
    public async Task RotationRevokesThePreviousCredentialAndUpdateSetsTheNewSecret()
    {
        // Two rotations for the same code, so the second must revoke the row the first created.
        Assert.True(await factory.Get<IClientCredentialService>().DoPrivatePublicKeyRotationAsync("PAY", "Payments"));
        Assert.True(await factory.Get<IClientCredentialService>().DoPrivatePublicKeyRotationAsync("PAY", "Payments"));

        // Ordering by CreatedAt puts the first rotation's row first.
        var rows = await factory.Get<ApplicationContext>().ClientKeyApi.Where(c => c.Code == "PAY").OrderBy(c => c.CreatedAt).ToListAsync();
        Assert.Equal(2, rows.Count);
        Assert.True(rows[0].IsRevoked);
        var service = factory.Get<IClientCredentialService>();
        var active = await service.GetActiveClientApiCredentialAsync("PAY");
        Assert.Equal(rows[1].ClientKeyApiId, active.ClientKeyApiId);
        var token = await factory.Get<IRsaEncryptionService>().DecryptAsync(active.EncryptedApiKey, active.Url);
        Assert.Matches("^[A-Z0-9]{60,86}$", token);
        Assert.Contains(await factory.Get<IClientCredentialService>().GetAllActiveClientApiCredentialAsync(),
            c => c.ClientKeyApiId == active.ClientKeyApiId);

        var expiresAt = DateTime.UtcNow.AddDays(30);
        var package = new ClientSecretPackageResponse { ApiCode = "PAY", ApiSecretKey = "new-secret", ExpiresAt = expiresAt };
        // The update returns the credential it changed, which is the active one for PAY.
        Assert.Equal(active.ClientKeyApiId, (await service.UpdateApplicationEncryptionKey(package)).ClientKeyApiId);
        var updated = await factory.Get<IClientCredentialService>().GetActiveClientApiCredentialAsync("PAY");
        Assert.Equal("new-secret", updated.EncryptedApiKey);
        Assert.Equal(expiresAt, updated.ExpiresAt);
        // A package whose code matches no credential returns null rather than throwing.
        Assert.Null(await factory.Get<IClientCredentialService>().UpdateApplicationEncryptionKey(package with { ApiCode = "NONE" }));
    }
}
