using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public class Class1
{
}

/// <summary>
/// Request to start a device authorization flow. The launcher sends a
/// PKCE code_challenge together with its method so the resulting tokens cannot
/// be replayed by another process holding only the device_code.
/// </summary>
public sealed record DeviceAuthorizationStartRequest(
    string DeviceId,
    string DeviceName,
    string LauncherVersion,
    string CodeChallenge,
    string CodeChallengeMethod
);

/// <summary>
/// ExpiresIn and Interval are seconds, as in the device authorization grant; the launcher polls the
/// token exchange no faster than Interval until ExpiresIn has passed.
/// </summary>
public sealed record DeviceAuthorizationStartResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int ExpiresIn,
    int Interval
);

/// <summary>
/// CodeVerifier is the secret behind the CodeChallenge sent at start, so it must be the same value
/// the challenge was derived from for this DeviceCode.
/// </summary>
public sealed record DeviceTokenRequest(
    string DeviceCode,
    string CodeVerifier
);

/// <summary>
/// DeviceId travels with the refresh token so it can be checked against the device that started the
/// flow.
/// </summary>
public sealed record RefreshLauncherTokenRequest(
    string RefreshToken,
    string DeviceId
);

public sealed record RevokeLauncherTokenRequest(
    string RefreshToken,
    string DeviceId
);

/// <summary>
/// Resolved identity payload returned alongside successful token exchanges so the
/// launcher can show the user who they are logged in as and which scopes they
/// have.
/// </summary>
public sealed record LauncherIdentity(
    string UserId,
    string AccountName,
    string? DisplayName,
    IReadOnlyList<string> Scopes
);

/// <summary>
/// Token bundle returned by the device-code and refresh-token exchanges.
/// </summary>
public sealed record LauncherTokenSet(
    string AccessToken,
    string RefreshToken,
    string TokenType,
    int ExpiresIn,
    LauncherIdentity User
);
