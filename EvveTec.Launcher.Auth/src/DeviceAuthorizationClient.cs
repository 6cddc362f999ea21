/*
 * Wraps the identity API's device-authorization endpoints (start, poll, refresh and revoke), each
 * a JSON POST resolved against a validated base URL. Success bodies are deserialized with web JSON
 * defaults. Failures are read as a problem body with a code and an error, and become an
 * IdentityApiException or, when polling, a DeviceAuthorizationState. A caller starts with a
 * challenge, polls with the returned device code and the challenge's verifier until approved, then
 * refreshes or revokes with the refresh token it got.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Auth;

public sealed class DeviceAuthorizationClient
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly Uri apiBase;

    public DeviceAuthorizationClient(HttpClient http, string identityApiUrl)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        // Validating here makes a bad URL fail at construction rather than on the first request.
        this.apiBase = ValidateApiBase(identityApiUrl);
    }

    public async Task<DeviceAuthorizationStartResponse> StartAsync(
        DeviceAuthorizationChallenge challenge,
        string deviceName,
        string launcherVersion,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        var request = new DeviceAuthorizationStartRequest(
            challenge.DeviceId,
            NormalizeDeviceName(deviceName),
            launcherVersion.Trim(),
            challenge.CodeChallenge,
            "S256");
        using var response = await http.PostAsJsonAsync(Resolve("device/start"), request, JsonOptions, token).ConfigureAwait(false);
        return await ReadSuccessAsync<DeviceAuthorizationStartResponse>(response, token).ConfigureAwait(false);
    }

    public async Task<DeviceTokenPollResult> PollAsync(string deviceCode, string codeVerifier, CancellationToken token = default)
    {
        using var response = await http.PostAsJsonAsync(
            Resolve("device/token"),
            new DeviceTokenRequest(deviceCode, codeVerifier),
            JsonOptions,
            token).ConfigureAwait(false);

        // Any 2xx status means approval; a JSON null body throws rather than yielding Approved
        // without tokens.
        if (response.IsSuccessStatusCode)
        {
            var tokens = await response.Content.ReadFromJsonAsync<LauncherTokenSet>(JsonOptions, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("Identity API returned an empty token response.");
            return new DeviceTokenPollResult(DeviceAuthorizationState.Approved, tokens, null, "");
        }

        var problem = await TryReadProblemAsync(response, token).ConfigureAwait(false);
        // Known problem codes map to states; an unknown code or an unreadable body (problem is
        // null) becomes Failed.
        var state = problem?.Code switch
        {
            "authorization_pending" => DeviceAuthorizationState.Pending,
            "slow_down" => DeviceAuthorizationState.SlowDown,
            "access_denied" => DeviceAuthorizationState.Denied,
            "expired_token" => DeviceAuthorizationState.Expired,
            _ => DeviceAuthorizationState.Failed
        };
        // RetryAfter is set only when the server sends a delta; a date-form Retry-After gives
        // null. With no problem body the error reads, for example, "Identity API returned HTTP
        // 500."
        return new DeviceTokenPollResult(
            state,
            null,
            response.Headers.RetryAfter?.Delta,
            problem?.Error ?? $"Identity API returned HTTP {(int)response.StatusCode}.");
    }

    public async Task<LauncherTokenSet> RefreshAsync(string refreshToken, string deviceId, CancellationToken token = default)
    {
        using var response = await http.PostAsJsonAsync(
            Resolve("token/refresh"),
            new RefreshLauncherTokenRequest(refreshToken, deviceId),
            JsonOptions,
            token).ConfigureAwait(false);
        return await ReadSuccessAsync<LauncherTokenSet>(response, token).ConfigureAwait(false);
    }

    public async Task RevokeAsync(string refreshToken, string deviceId, CancellationToken token = default)
    {
        using var response = await http.PostAsJsonAsync(
            Resolve("token/revoke"),
            new RevokeLauncherTokenRequest(refreshToken, deviceId),
            JsonOptions,
            token).ConfigureAwait(false);
        // Only 200 and 204 count as revoked; any other status, even another 2xx such as 202, is
        // thrown as an API error.
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent)
            return;
        await ThrowApiErrorAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// apiBase always ends in '/', so "device/start" is appended under its path; without the slash
    /// the last path segment would be replaced.
    /// </summary>
    private Uri Resolve(string relative) => new(apiBase, relative);

    private static Uri ValidateApiBase(string value)
    {
        // Null or blank input fails TryCreate and throws here.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri))
            throw new ArgumentException("Identity API URL must be absolute.", nameof(value));
        // Plain HTTP is accepted only for loopback hosts such as localhost or 127.0.0.1.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new ArgumentException("Identity API must use HTTPS outside local development.", nameof(value));
        return new(uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/");
    }

    private static string NormalizeDeviceName(string value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? Environment.MachineName : value.Trim();
        // Blank names fall back to the machine name, and longer names are cut to their first 80
        // characters.
        return normalized.Length > 80 ? normalized[..80] : normalized;
    }

    private static async Task<T> ReadSuccessAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        // ThrowApiErrorAsync always throws, so the body is read as T only on success.
        if (!response.IsSuccessStatusCode)
            await ThrowApiErrorAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Identity API returned an empty response.");
    }

    private static async Task ThrowApiErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        var problem = await TryReadProblemAsync(response, token).ConfigureAwait(false);
        throw new IdentityApiException(
            problem?.Code ?? "identity_api_error",
            problem?.Error ?? $"Identity API returned HTTP {(int)response.StatusCode}.",
            response.StatusCode);
    }

    internal static async Task<IdentityApiProblem?> TryReadProblemAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Only JsonException is caught: a body that is not valid JSON gives null and callers fall
        // back to status text. Internal so the session reuses it for its own calls.
        try { return await response.Content.ReadFromJsonAsync<IdentityApiProblem>(JsonOptions, token).ConfigureAwait(false); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Carries the server's problem code and the HTTP status; LauncherIdentitySession branches on
/// StatusCode when a refresh fails.
/// </summary>
public sealed class IdentityApiException : Exception
{
    public IdentityApiException(string code, string message, HttpStatusCode statusCode) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }

    public HttpStatusCode StatusCode { get; }
}
