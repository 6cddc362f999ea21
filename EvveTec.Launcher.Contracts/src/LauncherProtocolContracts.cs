/*
 * Immutable record types carry launcher protocol data: identity API errors, device-token poll
 * outcomes, stored credentials, character summaries and streaming connection state, with no
 * behavior of their own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public sealed record IdentityApiProblem(string Code, string Error);

/// <summary>
/// Tokens and RetryAfter are nullable, so a poll result may carry tokens, a retry delay, or
/// neither, alongside State.
/// </summary>
public sealed record DeviceTokenPollResult(
    DeviceAuthorizationState State,
    LauncherTokenSet? Tokens,
    TimeSpan? RetryAfter,
    string Error);

public sealed record LauncherCredential(string DeviceId, string RefreshToken);

public sealed record LauncherCharacter(
    string AccountName,
    int CharacterId,
    string CharacterName,
    int Level,
    int ClassId,
    bool Online);

public sealed record StreamingProviderAvailability(
    string Provider,
    bool Configured);

/// <summary>
/// Times are plain long values, and Scopes is exposed read-only.
/// </summary>
public sealed record StreamingConnection(
    string ConnectionId,
    string Provider,
    string ChannelName,
    string ChannelUrl,
    string AvatarUrl,
    IReadOnlyList<string> Scopes,
    long TokenExpiresAt,
    long ConnectedAt,
    long UpdatedAt,
    bool IsLive,
    string LiveTitle,
    long LiveStartedAt,
    long LastLiveCheckAt,
    string LastErrorCode);
