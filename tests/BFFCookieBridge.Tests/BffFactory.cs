/*
 * Program configuration reads settings applied with UseSetting, so the connection string and key
 * file path point into a temporary folder made for each factory instance. Services registered in
 * ConfigureTestServices are applied after the program's own. The named ManagerController client
 * therefore sends to the in-memory handler instead of the network.
 */
using BFFCookieBridge.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Text;

namespace BFFCookieBridge.Tests;

/// <summary>
/// The program as it joins its classes, on a SQLite file and key folder of its own; the
/// downstream APIs that ManagerController calls are answered by <see cref="Downstream"/>.
/// </summary>
public class BffFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// xUnit creates one class fixture per test class, so each test class gets a fresh database and
    /// key folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bff-tests").FullName;

    public DownstreamHandler Downstream { get; } = new();

    /// <summary>
    /// Each call opens a new scope, so scoped services from separate calls, such as two DbContext
    /// instances, share no tracked entities.
    /// </summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(_folder, "test.db")}");
        builder.UseSetting("PrivateKeyStorage:FilePath", Path.Combine(_folder, "private_keys"));
        builder.ConfigureTestServices(services =>
            services.AddHttpClient("ManagerController").ConfigurePrimaryHttpMessageHandler(() => Downstream));
    }

    /// <summary>
    /// Url is the base that forwarded paths are appended to, and EncryptedApiKey is the value the
    /// forwarding test expects in the X-Api-Key header.
    /// </summary>
    public static ClientApiCredential Credential(string code, string apiKey, DateTime? expiresAt) => new()
    {
        ClientKeyApiId = ClientKeyApiId.New(),
        EncryptedApiKey = apiKey,
        Name = code,
        Url = "http://downstream.test/api",
        Code = code,
        PublicKey = string.Empty,
        CreatedAt = DateTime.UtcNow,
        ExpiresAt = expiresAt,
        IsRevoked = false,
        IsActive = true,
        CreatedBy = "tests",
        MerchantCode = "MERCHANT001",
        AuthTypeId = 2
    };
}

/// <summary>
/// Records the last request forwarded downstream and answers it with JSON
/// </summary>
public class DownstreamHandler : HttpMessageHandler
{
    public HttpRequestMessage? Request { get; private set; }
    public string? Body { get; private set; }
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public string MediaType { get; set; } = "application/json";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        // Read here so a test can inspect the body after the call has returned.
        Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // Status and MediaType are read on every request, so a test can change them between calls.
        return new HttpResponseMessage(Status)
        {
            Content = new StringContent("{\"from\":\"downstream\"}", Encoding.UTF8, MediaType)
        };
    }
}
