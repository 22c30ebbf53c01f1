/*
 * Exposes versioned HTTP endpoints that create, rotate and check API keys, handing each request to
 * the injected IApiKeyManager and turning its result or exception into an HTTP response. Create
 * and rotate both shape the stored credential into an ApiKeyResponse, while verify returns the
 * manager's boolean as the body. Errors are logged and answered with a 500 and a fixed message,
 * except that a KeyNotFoundException during rotation becomes a 404.
 */
using Asp.Versioning;
using BFFCookieBridge.Requests;
using BFFCookieBridge.Responses;
using Microsoft.AspNetCore.Mvc;
using RSAKeyEncryptionManagement.Interfaces;

namespace BFFCookieBridge.Controllers.v1;

[ApiController]
[ApiVersion("1")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApiKeysController : ControllerBase
{

    private readonly IApiKeyManager _apiKeyManager;
    private readonly ILogger<ApiKeysController> _logger;

    public ApiKeysController(IApiKeyManager apiKeyManager, ILogger<ApiKeysController> logger)
    {
        _apiKeyManager = apiKeyManager;
        _logger = logger;
    }

    [HttpPost]
    public async Task<ActionResult<ApiKeyResponse>> CreateApiKey([FromBody] CreateApiKeyRequest request)
    {
        try
        {
            var apiKey = await _apiKeyManager.CreateApiKeyAsync(request.ApiKey, request.Purpose);

            return Ok(new ApiKeyResponse
            {
                KeyId = apiKey.ClientKeyApiId.ToString(),
                Purpose = apiKey.Purpose,
                CreatedAt = apiKey.CreatedAt,
                ExpiresAt = apiKey.ExpiresAt ?? DateTime.MaxValue
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create API key");
            return StatusCode(500, "An error occurred while creating the API key.");
        }
    }

    [HttpPost("{keyId}/rotate")]
    public async Task<ActionResult<ApiKeyResponse>> RotateApiKey(string keyId, [FromBody] RotateApiKeyRequest request)
    {
        try
        {
            // The response describes the credential returned by the manager, so its KeyId is
            // whatever id that credential carries, not necessarily the keyId from the route.
            var newApiKey = await _apiKeyManager.RotateApiKeyAsync(keyId, request.NewApiKey);
            return Ok(new ApiKeyResponse
            {
                KeyId = newApiKey.ClientKeyApiId.ToString(),
                Purpose = newApiKey.Purpose,
                CreatedAt = newApiKey.CreatedAt,
                ExpiresAt = newApiKey.ExpiresAt ?? DateTime.MaxValue
            });
        }
        catch (KeyNotFoundException ex)
        {
            // An unknown id gives a 404 whose body is the exception's own message, not the fixed
            // text used for other failures.
            _logger.LogWarning(ex.Message);
            return NotFound(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to rotate API key with ID {keyId}");
            return StatusCode(500, "An error occurred while rotating the API key.");
        }
    }



    [HttpGet("{keyId}/verify")]
    public async Task<ActionResult<bool>> VerifyApiKey(string keyId)
    {
        try
        {
           // Both valid and invalid keys come back as 200 with true or false; only an exception
           // from the manager leads to a 500.
           var isValid = await _apiKeyManager.IsApiKeyValidAsync(keyId);
            return Ok(isValid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to verify API key with ID {keyId}");
            return StatusCode(500, "An error occurred while verifying the API key.");
        }
    }

    /// <summary>
    /// Returns the decrypted key, or null on any failure: a missing key or an
    /// InvalidOperationException is logged as a warning, and anything else is logged as an error.
    /// </summary>
    [NonAction]
    private async Task<string?> GetDecryptedApiKeyForInternalUse(string keyId)
    {
        try
        {
            return await _apiKeyManager.GetDecryptedApiKeyAsync(keyId);
        }
        catch (KeyNotFoundException ex)
        {
            _logger.LogWarning(ex.Message);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to get decrypted API key with ID {keyId}");
            return null;
        }
    }

}
