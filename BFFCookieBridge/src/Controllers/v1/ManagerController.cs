/*
 * Forwards any request under this controller's route to a downstream service chosen by a
 * service-code header, then relays the downstream reply to the caller. ForwardRequest drives each
 * pass: it reads the code and asks IClientCredentialService for the service's base URL and
 * credentials. It builds the target URL, copies method, body and headers into a new
 * HttpRequestMessage, and layers the bearer token and API key on top. It sends that through one
 * named HttpClient and turns the reply into an action result by media type and status. Header
 * names, the body size limit and the timeout are read and checked in the constructor. Debug-level
 * dumps of outgoing and incoming messages run only when Debug logging is enabled, and failures map
 * to 400, 502, 408 or 500.
 */
using Asp.Versioning;
using BFFCookieBridge.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Text;

namespace BFFCookieBridge.Controllers.v1;

/// <summary>
/// Every action needs an authenticated user, because AddAuthenticationHeaders and GetApiKey read
/// claims from User. With the route template and version 1, a call such as GET
/// api/v1/Manager/orders/5 reaches ForwardRequest with path "orders/5".
/// </summary>
[ApiController]
[ApiVersion("1")]
[Route("api/v{version:apiVersion}/[controller]")]
[Authorize]
public class ManagerController : ControllerBase
{
    /// <summary>
    /// Named client used for every downstream call; the constructor overwrites its Timeout with the
    /// configured number of seconds.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly IClientCredentialService _clientCredentialService;
    private readonly ILogger<ManagerController> _logger;

    /// <summary>
    /// Header that carries the API key on outgoing requests; the same name is the claim type
    /// GetApiKey checks first and a name IsSensitiveHeader masks in logs.
    /// </summary>
    private readonly string _apiKeyHeaderName;
    /// <summary>
    /// Despite the name, this is used as a claim type read from User, and its value goes out as the
    /// Authorization bearer token.
    /// </summary>
    private readonly string _bearerTokenHeaderName;
    /// <summary>
    /// Compared against the inbound Content-Length before a body is attached; a larger declared
    /// length throws instead of forwarding.
    /// </summary>
    private readonly int _maxRequestDataSizeBytes;
    private readonly TimeSpan _httpClientTimeout;

    /// <summary>
    /// Read as whole seconds, so "30" becomes a 30-second HttpClient.Timeout.
    /// </summary>
    private const string HttpClientTimeoutConfigKey = "AppSettings:HttpClientTimeout";
    private const string KeyHeaderNameConfigKey = "AppSettings:KeyHeaderName";
    private const string BearerTokenHeaderNameConfigKey = "AppSettings:BearerTokenHeaderName";
    /// <summary>
    /// Byte count; with "1024", a request declaring Content-Length 2048 fails while one declaring
    /// 1024 goes through.
    /// </summary>
    private const string MaxRequestDataSizeBytesConfigKey = "AppSettings:MaxRequestDataSizeBytes";

    // Header name constants
    private const string ServiceCodeHeaderName = "XI";

    /// <summary>
    /// All configuration is resolved and validated here, so a missing or malformed setting throws
    /// before ForwardRequest runs. ASP.NET Core builds a controller per request, so such a failure
    /// repeats on every request rather than once at startup.
    /// </summary>
    public ManagerController(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        IClientCredentialService clientCredentialService,
        ILogger<ManagerController> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _clientCredentialService = clientCredentialService ?? throw new ArgumentNullException(nameof(clientCredentialService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Create the named HttpClient and store it in the field
        _httpClient = httpClientFactory?.CreateClient("ManagerController")
                      ?? throw new ArgumentNullException(nameof(httpClientFactory));

        _httpClientTimeout = GetConfiguredTimeout();
        _apiKeyHeaderName = GetRequiredConfigValue(KeyHeaderNameConfigKey);
        _bearerTokenHeaderName = GetRequiredConfigValue(BearerTokenHeaderNameConfigKey);
        _maxRequestDataSizeBytes = GetConfiguredMaxRequestSize();

        // HttpClient refuses changes to Timeout after it has sent a request, so it is set here,
        // right after the client is created and before any use.
        _httpClient.Timeout = _httpClientTimeout;
    }

    /// <summary>
    /// {**path} captures the rest of the URL, slashes included, for the five listed verbs; other
    /// verbs are not routed here.
    /// </summary>
    [HttpGet]
    [HttpPost]
    [HttpPut]
    [HttpDelete]
    [HttpPatch]
    [Route("{**path}")]
    public async Task<IActionResult> ForwardRequest(string path)
    {
        // Extract service code and fetch client configuration
        var serviceCode = ExtractServiceCode();
        // serviceCode is read before the try block so every catch can log it; it is an empty
        // string when the header is absent.
        _logger.LogInformation("Processing request for service '{ServiceCode}': {Path}", serviceCode, path);

        // Started before the credential lookup, so the duration passed to LogResponseDetailsAsync
        // covers the lookup, request building and the wait for response headers.
        var sw = Stopwatch.StartNew();
        // Stays empty until the trace identifier is assigned inside try, so a failure in
        // GetClientConfigAsync is logged with an empty correlation id.
        string correlationId = string.Empty;


        // Start a diagnostics span for gateway-to-external API call
        using var span = System.Diagnostics.Activity.Current?.Source.StartActivity("GatewayExternalCall");


        // Declared outside try so the HttpRequestException handler can log its status and finally
        // can dispose it.
        HttpResponseMessage? response = null;
        string? targetUrl = null;
        try
        {

            var clientConfig = await _clientCredentialService.GetClientConfigAsync(serviceCode);

            // Build target URL
            targetUrl = BuildTargetUrl(path, clientConfig.Url);
            _logger.LogInformation("Forwarding to: {TargetUrl}", targetUrl);

            // Use the request trace identifier as correlation id
            correlationId = HttpContext.TraceIdentifier;

            // Create forwarded request
            var forwardedRequest = await CreateForwardedRequestAsync(targetUrl, correlationId);

            // Add authentication
            AddAuthenticationHeaders(forwardedRequest, clientConfig);

            // Ensure Content-Type present (prefix friendly)
            if (forwardedRequest.Content is not null)
            {
                // HandleRequestBodyAsyncOld copies the inbound Content-Type and CopyHeaders never
                // forwards it, so this is normally missing only when the caller sent a body
                // without one. Such a body then goes out labelled application/json with charset
                // utf-8.
                var hasContentType = forwardedRequest.Content.Headers
                    .Any(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase));
                if (!hasContentType)
                {
                    forwardedRequest.Content.Headers.ContentType =
                        new MediaTypeHeaderValue(MediaTypeNames.Application.Json) { CharSet = "utf-8" };
                    _logger.LogDebug("Added default Content-Type to outgoing request content");
                }
            }

            // Enrich span tags for observability
            span?.SetTag("downstream.url", targetUrl);
            // Each tag call is null-conditional because StartActivity yields null when there is no
            // current activity or nothing listens to its source.
            span?.SetTag("http.method", forwardedRequest.Method.ToString());
            span?.SetTag("service.code", serviceCode);
            span?.SetTag("correlation.id", correlationId);

            // Log outgoing request details
            await LogOutgoingRequestAsync(forwardedRequest, correlationId);

            // Request.Method is the inbound verb, the same string CreateForwardedRequestAsync
            // copied into the outgoing message.
            _logger.LogInformation(
                "Dispatching external API call. CorrelationId={CorrelationId} ServiceCode={ServiceCode} Method={Method} TargetUrl={TargetUrl}",
                correlationId, serviceCode, Request.Method, targetUrl);

            // Send request
            response = await _httpClient.SendAsync(
    forwardedRequest,
    HttpCompletionOption.ResponseHeadersRead);

            // With ResponseHeadersRead, SendAsync returns once headers arrive; the body is read
            // later by LogResponseDetailsAsync and CreateResponseAsync.
            _logger.LogInformation("Received response. CorrelationId={CorrelationId} Status={StatusCode}",
                correlationId, response.StatusCode);

            // Log response details
            await LogResponseDetailsAsync(response, correlationId, sw.ElapsedMilliseconds);

            // Return the API response to the client
            return await CreateResponseAsync(response, targetUrl);
        }
        catch (KeyNotFoundException ex)
        {
            // Any KeyNotFoundException escaping the try block, including one raised while looking
            // up the client configuration, is answered as an invalid service code with 400.
            _logger.LogError(ex, "Invalid service code: {ServiceCode}", serviceCode);
            return BadRequest(new { error = $"Invalid service code: {serviceCode}" });
        }
        catch (HttpRequestException httpEx)
        {
            // Raised when sending or reading the downstream call fails; response is normally still
            // null then, so the status logs as "n/a".
            _logger.LogError(httpEx,
                "Upstream request failed. CorrelationId={CorrelationId} ServiceCode={ServiceCode} Method={Method} TargetUrl={TargetUrl} Status={StatusCode}",
                correlationId, serviceCode, Request.Method, targetUrl ?? "unknown",
                response?.StatusCode.ToString() ?? "n/a");

            // The caller gets 502 with a fixed message, and the exception text stays in the log.
            return StatusCode((int)(HttpStatusCode.BadGateway),
                new { error = "Upstream service error", details = "There was a problem with the upstream service." });
        }

        catch (TaskCanceledException ex)
        {
            // HttpClient reports its own timeout as TaskCanceledException, so a downstream call
            // that exceeds the configured seconds lands here and is answered with 408.
            _logger.LogError(ex,
                "Request timed out. CorrelationId={CorrelationId} ServiceCode={ServiceCode} Method={Method} Path={Path} TargetUrl={TargetUrl}",
                correlationId, serviceCode, Request.Method, path, targetUrl ?? "unknown");

            return StatusCode((int)(HttpStatusCode.RequestTimeout),
                new { error = "Request timeout", details = "The request to the upstream service timed out." });
        }

        catch (Exception ex)
        {
            // Everything else lands here, including the oversize-body InvalidOperationException.
            // With a limit of 1024 and Content-Length 2048, for example, the caller gets 500 with
            // that exception's message.
            _logger.LogError(ex,
                "Unhandled gateway exception. CorrelationId={CorrelationId} ServiceCode={ServiceCode} Method={Method} Path={Path} TargetUrl={TargetUrl}",
                correlationId, serviceCode, Request.Method, path, targetUrl ?? "unknown");

            return StatusCode((int)(HttpStatusCode.InternalServerError),
                new { error = "Gateway error", message = ex.Message });
        }

        finally
        {
            sw.Stop();
            // By this point CreateResponseAsync has already read the content into a string or byte
            // array, so disposing the response does not cut off the returned result. Dispose
            // errors are swallowed so they cannot replace that result.
            try { response?.Dispose(); } catch { /* ignore */ }
        }
    }

    #region Private Methods

    /// <summary>
    /// Blank, non-numeric, zero or negative values all throw; "45" yields a 45-second TimeSpan.
    /// </summary>
    private TimeSpan GetConfiguredTimeout()
    {
        var timeoutConfigured = _configuration[HttpClientTimeoutConfigKey];
        if (string.IsNullOrWhiteSpace(timeoutConfigured) ||
            !int.TryParse(timeoutConfigured, out var timeout) ||
            timeout <= 0)
        {
            throw new InvalidOperationException($"{HttpClientTimeoutConfigKey} must be a positive integer.");
        }

        return TimeSpan.FromSeconds(timeout);
    }

    /// <summary>
    /// Same checks as the timeout; "5000" yields 5000, while "0" or "-1" throws.
    /// </summary>
    private int GetConfiguredMaxRequestSize()
    {
        var sizeConfigured = _configuration[MaxRequestDataSizeBytesConfigKey];
        if (string.IsNullOrWhiteSpace(sizeConfigured) ||
            !int.TryParse(sizeConfigured, out var size) ||
            size <= 0)
        {
            throw new InvalidOperationException($"{MaxRequestDataSizeBytesConfigKey} must be a positive integer.");
        }

        return size;
    }

    /// <summary>
    /// Throws only when the key is absent; any value that is present is returned unchanged.
    /// </summary>
    private string GetRequiredConfigValue(string key) =>
    _configuration[key] ?? throw new InvalidOperationException($"Configuration key '{key}' is required.");

    /// <summary>
    /// A header of "A, B,A" splits to "A", " B", "A", trims and de-duplicates to A and B, and
    /// returns "A, B". A header of only commas yields an empty string.
    /// </summary>
    private string ExtractServiceCode()
    {
        if (Request.Headers.TryGetValue(ServiceCodeHeaderName, out StringValues serviceCodeHeader))
        {
            // Allow comma‑separated list; distinct trimmed codes are joined
            var codes = serviceCodeHeader.ToString()
                         .Split(',', StringSplitOptions.RemoveEmptyEntries)
                         .Select(s => s.Trim())
                         .Distinct()
                         .ToArray();
            return string.Join(", ", codes);
        }
        return string.Empty;
    }

    /// <summary>
    /// Slashes at the seam are normalised, so base "svc/api/" with path "/items" and query "?id=7"
    /// gives "svc/api/items?id=7". A null or empty path leaves just the base plus the query.
    /// </summary>
    private string BuildTargetUrl(string path, string baseUrl)
    {
        var cleanBaseUrl = baseUrl.TrimEnd('/');
        var cleanPath = path?.TrimStart('/');

        var urlBuilder = new StringBuilder(cleanBaseUrl);
        if (!string.IsNullOrEmpty(cleanPath))
        {
            urlBuilder.Append('/');
            urlBuilder.Append(cleanPath);
        }

        if (Request.QueryString.HasValue)
        {
            // QueryString.Value already starts with '?', so it is appended without a separator.
            urlBuilder.Append(Request.QueryString.Value);
        }

        return urlBuilder.ToString();
    }

    /// <summary>
    /// The body is attached before headers are copied, because CopyHeaders sends Content-* headers
    /// to the content only when a body exists.
    /// </summary>
    private async Task<HttpRequestMessage> CreateForwardedRequestAsync(string targetUrl, string correlationId)
    {
        var method = new HttpMethod(Request.Method);

        var requestMessage = new HttpRequestMessage(method, targetUrl);

        // Copy body if present
        await HandleRequestBodyAsyncOld(requestMessage);

        // Copy headers
        CopyHeaders(requestMessage);

        return requestMessage;
    }

    private async Task HandleRequestBodyAsync(HttpRequestMessage targetRequest)
    {
        if (HasRequestBody() && Request.ContentLength is > 0)
        {
            if (Request.ContentLength > _maxRequestDataSizeBytes)
            {
                throw new InvalidOperationException($"Request body exceeds maximum size of {_maxRequestDataSizeBytes} bytes.");
            }

            // Stream the original body directly
            Request.EnableBuffering();

            // Set position to start if the stream is seekable
            if (Request.Body.CanSeek)
                Request.Body.Position = 0;
            var content = new StreamContent(Request.Body);

            // Preserve Content-Type header from original request
            if (!string.IsNullOrWhiteSpace(Request.ContentType))
            {
                content.Headers.TryAddWithoutValidation("Content-Type", Request.ContentType);
            }

            targetRequest.Content = content;

            // Reset position so we don't leave the inbound request stream moved to the end
            if (Request.Body.CanSeek) Request.Body.Position = 0;
        }
    }

    /// <summary>
    /// Only POST, PUT and PATCH with a positive, known Content-Length get a body. A request without
    /// Content-Length, or a GET or DELETE body, is forwarded with no content.
    /// </summary>
    private async Task HandleRequestBodyAsyncOld(HttpRequestMessage targetRequest)
    {
        if (HasRequestBody() && Request.ContentLength > 0 && Request.ContentLength.HasValue)
        {
            // Check request only for POST, PUT, and PATCH methods (not DELETE or GET)
            // Ensure the request content length can exist - cannot be zero and 
            // Ensure the request content length can exist - check if it is not null
            if (Request.ContentLength > _maxRequestDataSizeBytes)
            {
                throw new InvalidOperationException($"Request body exceeds maximum size of {_maxRequestDataSizeBytes} bytes.");
            }


            // Enable buffering - will buffer the stream in memory
            Request.EnableBuffering();

            // Set position to start if the stream is seekable
            if (Request.Body.CanSeek)
                Request.Body.Position = 0;

            // Create stream content from buffered body
            var content = new StreamContent(Request.Body);

            // Set content-type in the content headers
            if (!string.IsNullOrEmpty(Request.ContentType))
            {
                // Remove any existing Content-Type
                content.Headers.Remove("Content-Type");

                // Add the Content-Type header in full
                content.Headers.TryAddWithoutValidation("Content-Type", Request.ContentType);

                // The raw string is added without validation, so parameters such as charset or
                // boundary reach the downstream service exactly as received.
                _logger.LogDebug("Set Content-Type: {ContentType}", Request.ContentType);
            }

            // Preserve the original content-length in the content headers
            if (Request.ContentLength.HasValue)
            {
                // Sets the outgoing Content-Length to the inbound value instead of leaving
                // StreamContent to work it out from the stream.
                content.Headers.ContentLength = Request.ContentLength.Value;
            }

            // Use the content as an input stream with the defined content type 
            targetRequest.Content = content;

            // Reset position so we don't leave the inbound request stream moved to the end
            // and the target request cannot receive the payload as it is positioned where 
            // the inbound request positioned the stream which was at the end!!
            // This MUST be set not before the content has been handled or it will affect the
            // body processing and will prevent post request to contain the payload!!!
            if (Request.Body.CanSeek)
                Request.Body.Position = 0;
        }
    }

    /// <summary>
    /// Decides which verbs may carry a forwarded body; comparison ignores case, so "post" also
    /// counts.
    /// </summary>
    private bool HasRequestBody() =>
        Request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) ||
        Request.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase) ||
        Request.Method.Equals("PATCH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used to mask request-header values in debug logs; content-header values are logged unmasked.
    /// </summary>
    private bool IsSensitiveHeader(string headerName) =>
        headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
        headerName.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
        headerName.Equals(_apiKeyHeaderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs after the body is attached and before AddAuthenticationHeaders, so headers set there
    /// replace any copied Authorization or API-key values. Host is left for HttpClient to derive
    /// from the target URL, and Content-Length and Content-Type come from the body handler.
    /// </summary>
    private void CopyHeaders(HttpRequestMessage targetRequest)
    {
        // Headers that should not be forwarded due to security or size concerns
        var excludedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host",
            "Content-Length",
            "Content-Type",
            "Accept-Encoding",
            "Cookie"
        };

        foreach (var header in Request.Headers)
        {
            if (excludedHeaders.Contains(header.Key))
            {
                _logger.LogDebug("Skipping header: {Header}", header.Key);
                continue;
            }

            // A header that throws is logged and skipped, so one bad header does not abort copying
            // the rest.
            try
            {
                // Handle content-specific headers
                if (targetRequest.Content != null &&
                    header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    // Skip the Content-Type header as we do not need it being repeated but
                    // only intended for the content buffer
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Remove the header if it already exists (tryadd will fail)
                    targetRequest.Content.Headers.Remove(header.Key);

                    // Add to content headers
                    var values = header.Value.ToArray();
                    // Each existing entry was removed just before this, so the inbound values
                    // replace those the body handler set, e.g. Content-Length.
                    if (targetRequest.Content.Headers.TryAddWithoutValidation(header.Key, values))
                    {
                        _logger.LogDebug("Added content header: {Header} = {Value}", header.Key, string.Join(", ", values));
                    }
                }
                else
                {
                    // Remove the header if it already exists (tryadd will fail)
                    targetRequest.Headers.Remove(header.Key);

                    // Add to request headers
                    var values = header.Value.ToArray();
                    if (targetRequest.Headers.TryAddWithoutValidation(header.Key, values))
                    {
                        // Values of Authorization, Cookie and the API-key header are logged as
                        // "***".
                        _logger.LogDebug("Added request header: {Header} = {Value}", header.Key,
                            IsSensitiveHeader(header.Key) ? "***" : string.Join(", ", values));
                    }
                    else
                    {
                        // TryAddWithoutValidation returns false rather than throwing for names
                        // that belong to content headers, such as a Content-Language header on a
                        // request with no body.
                        _logger.LogWarning("Failed to add header: {Header}", header.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error adding header {Header}", header.Key);
            }
        }

        // Add default headers if they don't exist
        if (!targetRequest.Headers.Contains("User-Agent"))
        {
            // Added only when the caller sent none, so a client's own User-Agent passes through
            // unchanged.
            targetRequest.Headers.TryAddWithoutValidation("User-Agent", "BFFCookieBridge/1.0");
        }
    }

    /// <summary>
    /// The bearer value comes from a claim on the signed-in user, not from the inbound
    /// Authorization header. If that claim is missing, the Authorization header copied by
    /// CopyHeaders is left as it was.
    /// </summary>
    private void AddAuthenticationHeaders(HttpRequestMessage request, Entities.ClientApiCredential clientConfig)
    {
        // Add Bearer token if available from current user context
        var bearerToken = User.FindFirst(_bearerTokenHeaderName)?.Value;
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            _logger.LogDebug("Added Bearer token authentication");
        }

        // Add API key header from user context or client configuration
        var apiKey = GetApiKey(clientConfig);
        // When GetApiKey finds nothing, any API-key header copied from the inbound request stays
        // in place.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            // Remove existing header if present
            request.Headers.Remove(_apiKeyHeaderName);

            // Add the new API key
            request.Headers.TryAddWithoutValidation(_apiKeyHeaderName, apiKey);
            _logger.LogDebug("Added API key header: {HeaderName}", _apiKeyHeaderName);
        }
    }

    /// <summary>
    /// Precedence is a user claim named like the API-key header, then the configured key when
    /// AuthTypeId matches, then null. A user with the claim overrides the service's configured key.
    /// </summary>
    private string? GetApiKey(Entities.ClientApiCredential clientConfig)
    {
        // User context api key always pass first
        var userApiKey = User.FindFirst(_apiKeyHeaderName)?.Value;
        if (!string.IsNullOrWhiteSpace(userApiKey))
        {
            return userApiKey;
        }

        // AuthType 2 is API Key
        if (clientConfig.AuthTypeId == 2 && !string.IsNullOrWhiteSpace(clientConfig.EncryptedApiKey))
        {
            // Returned exactly as stored; nothing here transforms the value before it becomes a
            // header.
            return clientConfig.EncryptedApiKey;
        }

        return null;
    }

    /// <summary>
    /// The whole message dump is built only when Debug is enabled, so the body copy below costs
    /// nothing at higher log levels.
    /// </summary>
    private async Task LogOutgoingRequestAsync(HttpRequestMessage request, string correlationId)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Outgoing Request - CorrelationId: {correlationId}");
            sb.AppendLine($"Method: {request.Method}");
            sb.AppendLine($"URL: {request.RequestUri}");

            sb.AppendLine("Headers:");
            foreach (var header in request.Headers)
            {
                var headerValue = IsSensitiveHeader(header.Key) ? "***" : string.Join(", ", header.Value);
                sb.AppendLine($"  {header.Key}: {headerValue}");
            }

            if (request.Content != null)
            {
                sb.AppendLine("Content Headers:");
                foreach (var header in request.Content.Headers)
                {
                    sb.AppendLine($"  {header.Key}: {string.Join(", ", header.Value)}");
                }

                // Log a preview of stream content
                if (request.Content is StreamContent)
                {
                    try
                    {
                        // Create a copy of the stream to avoid consuming the original
                        var streamCopy = new MemoryStream();
                        // Copies the entire body into memory, not just the preview.
                        await request.Content.CopyToAsync(streamCopy);
                        streamCopy.Position = 0;

                        using var reader = new StreamReader(streamCopy, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
                        var contentString = await reader.ReadToEndAsync();
                        // Shows at most 500 characters: a 1200-character body shows its first 500,
                        // and an 80-character body shows all 80.
                        sb.AppendLine($"Content Preview: {contentString[..Math.Min(contentString.Length, 500)]}");

                        // Reset position for potential disposal
                        if (streamCopy.CanSeek)
                            streamCopy.Position = 0;
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"Content Preview: [Unable to read - {ex.Message}]");
                    }
                }
            }

            _logger.LogDebug(sb.ToString());
        }
    }

    /// <summary>
    /// durationMs is taken before this call, so it excludes the time spent reading the body below.
    /// </summary>
    private async Task LogResponseDetailsAsync(HttpResponseMessage response, string correlationId, long durationMs)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Response Received - CorrelationId: {correlationId}");
            sb.AppendLine($"Status: {(int)response.StatusCode} {response.StatusCode}");
            sb.AppendLine($"Duration: {durationMs}ms");

            sb.AppendLine("Headers:");
            foreach (var header in response.Headers)
            {
                sb.AppendLine($"  {header.Key}: {string.Join(", ", header.Value)}");
            }

            if (response.Content != null)
            {
                sb.AppendLine("Content Headers:");
                foreach (var header in response.Content.Headers)
                {
                    sb.AppendLine($"  {header.Key}: {string.Join(", ", header.Value)}");
                }

                // Try to read the response content
                try
                {
                    // Reads and logs the full body as text, binary bodies included. The content
                    // stays buffered afterwards, so CreateResponseAsync can still read it.
                    var content = await response.Content.ReadAsStringAsync();
                    sb.AppendLine($"Response Content: {content}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Response Content: [Unable to read - {ex.Message}]");
                }
            }

            _logger.LogDebug(sb.ToString());
        }
    }

    /// <summary>
    /// The media type, without parameters, picks the path: problem+json is passed through,
    /// text-like types go to CreateTextResponse, and anything else is returned as a file.
    /// </summary>
    private async Task<IActionResult> CreateResponseAsync(HttpResponseMessage response, string targetUrl)
    {
        if (response.Content == null)
        {
            return StatusCode((int)response.StatusCode);
        }

        // With no Content-Type, the reply is treated as octet-stream and takes the binary file
        // path.
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";

        // Handle problem details first (RFC 7807)
        if (mediaType.Equals("application/problem+json", StringComparison.OrdinalIgnoreCase))
        {
            var problemJson = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("Received problem+json response. Status: {StatusCode}", response.StatusCode);

            // ContentResult carries no status of its own, so the status set on Response here is
            // what the caller receives; for example, a downstream 422 problem document stays 422.
            Response.StatusCode = (int)response.StatusCode;
            Response.ContentType = mediaType;
            return Content(problemJson, mediaType);
        }

        // Handle text-based responses
        if (IsTextContent(mediaType))
        {
            var content = await response.Content.ReadAsStringAsync();
            return CreateTextResponse(response, content, targetUrl);
        }

        // Handle binary responses
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                      ?? response.Content.Headers.ContentDisposition?.FileName
                      ?? "downloaded_file";

        // Clean up filename (remove quotes if present)
        fileName = fileName?.Trim('"');

        // The status comes from the downstream reply rather than from the file result.
        Response.StatusCode = (int)response.StatusCode;
        return File(bytes, mediaType, fileName);
    }

    /// <summary>
    /// Matches by prefix, so "text/csv" and "application/json-patch+json" count as text while
    /// "application/pdf" does not.
    /// </summary>
    private bool IsTextContent(string mediaType)
    {
        return mediaType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ||
               mediaType.StartsWith("application/xml", StringComparison.OrdinalIgnoreCase) ||
               mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
    }

    private IActionResult CreateTextResponse(HttpResponseMessage response, string content, string targetUrl)
    {
        // NoContent, NotFound and Unauthorized drop the downstream body, and other mapped codes
        // keep it. Created uses the downstream target URL as its location. The object cast picks
        // the Accepted overload that treats content as the body rather than as a URI. OK keeps the
        // full Content-Type, charset included. Unlisted codes such as 422 pass through with their
        // body.
        return response.StatusCode switch
        {
            HttpStatusCode.NoContent => NoContent(),
            HttpStatusCode.NotFound => NotFound(),
            HttpStatusCode.Unauthorized => Unauthorized(),
            HttpStatusCode.Forbidden => StatusCode((int)HttpStatusCode.Forbidden, content ?? "Forbidden"),
            HttpStatusCode.BadRequest => BadRequest(content ?? "Bad Request"),
            HttpStatusCode.InternalServerError => StatusCode((int)HttpStatusCode.InternalServerError, content ?? "Internal Server Error"),
            HttpStatusCode.ServiceUnavailable => StatusCode((int)HttpStatusCode.ServiceUnavailable, content ?? "Service Unavailable"),
            HttpStatusCode.GatewayTimeout => StatusCode((int)HttpStatusCode.GatewayTimeout, content ?? "Gateway Timeout"),
            HttpStatusCode.TooManyRequests => StatusCode((int)HttpStatusCode.TooManyRequests, content ?? "Too Many Requests"),
            HttpStatusCode.Conflict => Conflict(content ?? "Conflict"),
            HttpStatusCode.Created => Created(targetUrl, content),
            HttpStatusCode.Accepted => Accepted((object?)content),
            HttpStatusCode.OK => Content(content, response.Content.Headers.ContentType?.ToString()),
            _ => StatusCode((int)response.StatusCode, content)
        };
    }

    private async Task<IActionResult> CreateBinaryResponseAsync(HttpResponseMessage response)
    {
        var stream = await response.Content.ReadAsStreamAsync();
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";

        // Copy relevant headers
        foreach (var header in response.Headers)
        {
            Response.Headers[header.Key] = header.Value.ToArray();
        }

        foreach (var header in response.Content.Headers)
        {
            if (!Response.Headers.ContainsKey(header.Key))
            {
                Response.Headers[header.Key] = header.Value.ToArray();
            }
        }

        Response.StatusCode = (int)response.StatusCode;

        var result = new FileStreamResult(stream, mediaType);

        // Preserve original filename if available
        result.FileDownloadName = response.Content.Headers.ContentDisposition?.FileNameStar
                                ?? response.Content.Headers.ContentDisposition?.FileName;

        return result;
    }
    #endregion
}
