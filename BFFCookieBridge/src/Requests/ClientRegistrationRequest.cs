namespace BFFCookieBridge.Requests;

/// <summary>
/// Request model for registering a new client with the BFF service
/// </summary>
public class ClientRegistrationRequest
{
    /// <summary>
    /// The unique identifier for this client application
    /// </summary>
    public required string ClientId { get; set; }

    /// <summary>
    /// The client type (SPA, Mobile, Backend)
    /// </summary>
    public string? ClientType { get; set; }
}
