namespace BFFCookieBridge.Requests;

/// <summary>
/// Request model for creating a new client application
/// </summary>
public class CreateApiKeyRequest
{
    /// <summary>
    /// The API key value
    /// </summary>
    public required string ApiKey { get; set; }

    /// <summary>
    /// The purpose/credential type of this API key
    /// </summary>
    public required string Purpose { get; set; }
    /// <summary>
    /// The number of days until this API key expires (optional)
    /// </summary>
    public int? ExpiryDays { get; set; }
}
