// Stand-ins for two outside servers of BFFCookieBridge, not the real ones:
// - the sign-in service: GET /signin?user=NAME issues the sign-in cookie that the BFF reads
//   (same cookie scheme and data protection application name), holding a Name claim and a fresh
//   random bearer token under the claim type named by the BFF's AppSettings:BearerTokenHeaderName;
// - a downstream API: any /api/{**path} answers with what it received, as JSON.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using System.Security.Claims;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDataProtection().SetApplicationName("BFFCookieBridge");
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var app = builder.Build();

app.MapGet("/signin", async (HttpContext context, string user) =>
{
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    var identity = new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, user), new Claim("BearerToken", token)],
        CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(new ClaimsPrincipal(identity));
    return Results.Ok(new { user, token });
});

app.Map("/api/{**path}", async (HttpRequest request) => Results.Json(new
{
    method = request.Method,
    path = request.Path.Value,
    query = request.QueryString.Value,
    headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
    body = await new StreamReader(request.Body).ReadToEndAsync()
}));

app.Run();
