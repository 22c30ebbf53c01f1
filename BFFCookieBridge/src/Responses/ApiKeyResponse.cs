namespace BFFCookieBridge.Responses;

/// <summary>
/// Response model for API key information
/// </summary>
public class ApiKeyResponse
{
    /// <summary>
    /// The unique identifier for this client application
    /// </summary>
    public string KeyId { get; set; }

    /// <summary>
    /// The purpose/credential type of this API key
    /// </summary>
    public string Purpose { get; set; }

    /// <summary>
    /// The creation date of this API key
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// The expiration date of this API key
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}
