/*
 * Sets up the BFF web host: controllers with API versioning, an HTTP client factory, cookie
 * authentication, a SQLite EF Core context and the key and encryption services. Key management
 * services are scoped per request, while the RSA and AES helpers are singletons. One
 * RsaEncryptionService class backs two interfaces. Configuration picks the private key store. The
 * database schema is created before the request pipeline starts.
 */
using BFFCookieBridge.DataContext;
using BFFCookieBridge.Encryptions.AESEncryption;
using BFFCookieBridge.Encryptions.RsaEncryption;
using BFFCookieBridge.Helpers;
using BFFCookieBridge.Interfaces;
using BFFCookieBridge.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using RSAKeyEncryptionManagement.Interfaces;
using RSAKeyEncryptionManagement.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddApiVersioning().AddMvc();
builder.Services.AddHttpClient();
// Another app can only produce cookies this host reads if it uses this same application name and
// key ring.
builder.Services.AddDataProtection().SetApplicationName("BFFCookieBridge");
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.Events.OnRedirectToLogin = context =>
    {
        // An API answers 401 rather than redirecting to a login page
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    });
builder.Services.AddAuthorization();
builder.Services.AddDbContext<ApplicationContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));

builder.Services.AddScoped<IClientCredentialService, ClientCredentialService>();
builder.Services.AddScoped<IApiKeyManager, ApiKeyManager>();
builder.Services.AddScoped<IApiKeyRepository, ApiKeyRepository>();
builder.Services.AddSingleton<IRsaEncryptionService, RsaEncryptionService>();
// A second singleton registration, so each of the two interfaces resolves its own instance; the
// class has no fields, so the two behave alike.
builder.Services.AddSingleton<IRsaEncryption, RsaEncryptionService>();
builder.Services.AddSingleton<IEncryptor, Encryptor>();
builder.Services.AddSingleton<IDecryptor, Decryptor>();
// Any value other than exactly "Environment", including a missing key, selects the file store.
if (builder.Configuration["PrivateKeyStorage:Type"] == "Environment")
    builder.Services.AddSingleton<IPrivateKeyStorage, EnvironmentPrivateKeyStorage>();
else
    builder.Services.AddSingleton<IPrivateKeyStorage, FilePrivateKeyStorage>();

var app = builder.Build();

// The context is scoped, so it needs a scope here; EnsureCreated builds the schema only when the
// database is missing and leaves an existing one unchanged.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ApplicationContext>().Database.EnsureCreated();

// Authentication must set the user before authorization checks it.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
