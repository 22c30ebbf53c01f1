namespace BFFCookieBridge.Requests;

/// <summary>
/// Request model for rotating an API key
/// </summary>
public class RotateApiKeyRequest
{
    /// <summary>
    /// The new API key value
    /// </summary>
    public required string NewApiKey { get; set; }

    /// <summary>
    /// The number of days until this API key expires (optional)
    /// </summary>
    public int? ExpiryDays { get; set; }
}
