/*
 * Keeps the launcher's sign-in state: an in-memory token set, its computed expiry and a refresh
 * token persisted in a credential store. Sign-in runs the device flow, restore trades the stored
 * refresh token for fresh tokens, and sign-out revokes and deletes it. API calls go to the
 * identity service or to a streaming service beside it with a bearer token, refreshing first when
 * it is within a minute of expiry. A single-slot semaphore serializes restore, sign-in, sign-out
 * and refresh so one at a time changes the tokens, and Changed fires when tokens are set or
 * cleared.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Auth;

public sealed class LauncherIdentitySession
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly DeviceAuthorizationClient authorization;
    private readonly ILauncherCredentialStore credentialStore;
    private readonly Uri identityBase;
    private readonly Uri streamingBase;
    private readonly string launcherVersion;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so code holding it calls SetTokens or ClearTokens directly
    /// and never EnsureAccessTokenAsync.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private LauncherTokenSet? tokens;
    /// <summary>
    /// Reset to MinValue when cleared so the freshness check fails and forces a refresh.
    /// </summary>
    private DateTimeOffset accessTokenExpiresAt;

    public string DeviceId { get; private set; } = "";

    public LauncherIdentitySession(
        HttpClient http,
        string identityApiUrl,
        string launcherVersion,
        ILauncherCredentialStore? credentialStore = null)
    {
        this.http = http;
        this.authorization = new DeviceAuthorizationClient(http, identityApiUrl);
        this.credentialStore = credentialStore ?? new WindowsCredentialStore();
        // The client constructor above has already rejected relative or non-HTTPS non-loopback
        // URLs, so this only adds the trailing slash.
        this.identityBase = NormalizeBase(identityApiUrl);
        this.streamingBase = new Uri(identityBase, "../streaming/");
        this.launcherVersion = launcherVersion;
    }

    public bool IsSignedIn => tokens is not null;

    public LauncherIdentity? User => tokens?.User;

    public event EventHandler? Changed;

    public async Task<bool> RestoreAsync(CancellationToken token = default)
    {
        await refreshGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var stored = credentialStore.ReadLauncherCredential();
            // With no stored credential, nothing is sent and the session stays signed out.
            if (stored is null) return false;
            // Set before refreshing so a later sign-in reuses this device id even if the refresh
            // fails.
            DeviceId = stored.DeviceId;
            try
            {
                var refreshed = await authorization.RefreshAsync(stored.RefreshToken, stored.DeviceId, token).ConfigureAwait(false);
                SetTokens(refreshed);
                return true;
            }
            catch (IdentityApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.BadRequest)
            {
                credentialStore.DeleteLauncherCredential();
                ClearTokens();
                return false;
            }
        }
        finally
        {
            refreshGate.Release();
        }
    }

    public async Task<LauncherIdentity> SignInAsync(Action<Uri, string> showBrowserCode, CancellationToken token = default)
    {
        await refreshGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Reuses the device id from a restore or earlier sign-in; a new GUID only when none is
            // known.
            var challenge = DeviceAuthorizationChallenge.Create(string.IsNullOrWhiteSpace(DeviceId) ? Guid.NewGuid().ToString() : DeviceId);
            DeviceId = challenge.DeviceId;
            var started = await authorization.StartAsync(challenge, Environment.MachineName, launcherVersion, token).ConfigureAwait(false);
            // Runs synchronously while the gate is held, so a blocking callback delays polling and
            // every other session call.
            showBrowserCode.Invoke(new Uri(started.VerificationUriComplete), started.UserCode);

            var deadline = DateTimeOffset.UtcNow.AddSeconds(started.ExpiresIn);
            // Server interval clamped to 2–30 s: an Interval of 0 polls every 2 s, 60 every 30 s.
            var interval = TimeSpan.FromSeconds(Math.Clamp(started.Interval, 2, 30));
            while (DateTimeOffset.UtcNow < deadline)
            {
                // Waits before each poll, so the first poll comes one interval after the code is
                // shown.
                await Task.Delay(interval, token).ConfigureAwait(false);
                var poll = await authorization.PollAsync(started.DeviceCode, challenge.CodeVerifier, token).ConfigureAwait(false);
                if (poll.State == DeviceAuthorizationState.Approved && poll.Tokens is not null)
                {
                    SetTokens(poll.Tokens);
                    return poll.Tokens.User;
                }
                if (poll.State == DeviceAuthorizationState.SlowDown)
                    interval += poll.RetryAfter ?? TimeSpan.FromSeconds(5);
                else if (poll.State != DeviceAuthorizationState.Pending)
                    throw new IdentityApiException(poll.State.ToString().ToLowerInvariant(), poll.Error ?? "Launcher sign-in failed.", System.Net.HttpStatusCode.BadRequest);
            }
            // Reached when the deadline passes while the server still reports pending or
            // slow-down.
            throw new TimeoutException("The browser sign-in code expired.");
        }
        finally
        {
            refreshGate.Release();
        }
    }

    public async Task SignOutAsync(CancellationToken token = default)
    {
        await refreshGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Revocation uses the stored refresh token, not the in-memory one.
            var stored = credentialStore.ReadLauncherCredential();
            try
            {
                if (stored is not null)
                    await authorization.RevokeAsync(stored.RefreshToken, stored.DeviceId, token).ConfigureAwait(false);
            }
            catch (HttpRequestException) { }
            finally
            {
                credentialStore.DeleteLauncherCredential();
                ClearTokens();
            }
        }
        finally
        {
            refreshGate.Release();
        }
    }

    /// <summary>
    /// GetAsync, PostAsync and DeleteAsync target the streaming base; the Identity-suffixed methods
    /// target the identity base.
    /// </summary>
    public Task<T?> GetAsync<T>(string relative, CancellationToken token = default)
        => SendAsync<T?>(streamingBase, HttpMethod.Get, relative, null, token);

    public Task<T?> GetIdentityAsync<T>(string relative, CancellationToken token = default)
        => SendAsync<T?>(identityBase, HttpMethod.Get, relative, null, token);

    public Task<T?> PatchIdentityAsync<T>(string relative, object body, CancellationToken token = default)
        => SendAsync<T?>(identityBase, HttpMethod.Patch, relative, body, token);

    public Task<T?> PostAsync<T>(string relative, object? body = null, CancellationToken token = default)
        => SendAsync<T?>(streamingBase, HttpMethod.Post, relative, body, token);

    public Task<T?> DeleteAsync<T>(string relative, object? body = null, CancellationToken token = default)
        => SendAsync<T?>(streamingBase, HttpMethod.Delete, relative, body, token);

    /// <summary>
    /// Always refreshes if needed before building the request; a sign-out in between gives the
    /// not-signed-in error.
    /// </summary>
    private async Task<T> SendAsync<T>(Uri serviceBase, HttpMethod method, string relative, object? body, CancellationToken token)
    {
        await EnsureAccessTokenAsync(token).ConfigureAwait(false);
        // A relative path with a leading '/' resolves from the host root and drops the base's
        // path.
        using var request = new HttpRequestMessage(method, new Uri(serviceBase, relative));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens?.AccessToken ?? throw new InvalidOperationException("Sign in to EvveTec first."));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var problem = await DeviceAuthorizationClient.TryReadProblemAsync(response, token).ConfigureAwait(false);
            // Uses the same problem parsing as the authorization client, with "api_error" as the
            // fallback code.
            throw new IdentityApiException(problem?.Code ?? "api_error", problem?.Error ?? $"API returned HTTP {(int)response.StatusCode}.", response.StatusCode);
        }
        // 204 No Content and a JSON null body are both no result, which the public wrappers give as null.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return default!;
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, token).ConfigureAwait(false))!;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken token = default)
    {
        await EnsureAccessTokenAsync(token).ConfigureAwait(false);
        return tokens?.AccessToken ?? throw new InvalidOperationException("Sign in to EvveTec first.");
    }

    private async Task EnsureAccessTokenAsync(CancellationToken token)
    {
        // Fast path without the gate: a token expiring in 30 s is not fresh enough and triggers a
        // refresh.
        if (tokens is not null && accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            return;
        await refreshGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Rechecked after waiting because a caller queued ahead may already have refreshed.
            if (tokens is not null && accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return;
            // Refresh always uses the stored refresh token, so signing out (which deletes it)
            // makes later calls fail here.
            var stored = credentialStore.ReadLauncherCredential() ?? throw new InvalidOperationException("Sign in to EvveTec first.");
            var refreshed = await authorization.RefreshAsync(stored.RefreshToken, stored.DeviceId, token).ConfigureAwait(false);
            SetTokens(refreshed);
        }
        finally
        {
            refreshGate.Release();
        }
    }

    private void SetTokens(LauncherTokenSet next)
    {
        tokens = next;
        // Expiry is counted from now with a 30 s floor: ExpiresIn 3600 gives about an hour, while
        // ExpiresIn 0 gives 30 s, which is under the 1-minute margin, so every call refreshes
        // again.
        accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, next.ExpiresIn));
        // If persisting fails, in-memory tokens are dropped and the error rethrown so the session
        // never holds tokens the store lacks; Changed is not raised.
        try { PersistCurrent(); }
        catch { tokens = null; accessTokenExpiresAt = DateTimeOffset.MinValue; throw; }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void PersistCurrent()
    {
        // Skipped when DeviceId is blank; otherwise each SetTokens overwrites the stored refresh
        // token with the latest one.
        if (tokens is null || string.IsNullOrWhiteSpace(DeviceId)) return;
        credentialStore.WriteLauncherCredential(new LauncherCredential(DeviceId, tokens.RefreshToken));
    }

    private void ClearTokens()
    {
        tokens = null;
        accessTokenExpiresAt = DateTimeOffset.MinValue;
        // Raised even when the session was already signed out.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static Uri NormalizeBase(string value)
    {
        // Throws UriFormatException on invalid input, though the client constructor runs first and
        // rejects it earlier.
        var uri = new Uri(value, UriKind.Absolute);
        return new(uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/");
    }
}
