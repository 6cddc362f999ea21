// Payload models for the launcher host's cloud streaming integrations.
using System.Collections.Generic;

namespace EvveTec.Launcher.Contracts;

/// <summary>Streaming provider availability plus stored connections.</summary>
public sealed record StreamingConnectionsResponse(
    IReadOnlyList<StreamingProviderAvailability> Providers,
    IReadOnlyList<StreamingConnection> Connections);

/// <summary>Owned characters.</summary>
public sealed record LauncherCharactersResponse(IReadOnlyList<LauncherCharacter> Characters);

/// <summary>Result of verifying a streaming connection.</summary>
public sealed record StreamingVerificationResponse(StreamingConnection Connection, bool Cached);

/// <summary>Request to start a stream session for a provider and character.</summary>
public sealed record StartStreamSessionRequest(string Provider, int CharacterId);

/// <summary>Request to end a stream session.</summary>
public sealed record EndStreamSessionRequest(string StreamSessionId);

/// <summary>
/// Result of starting a stream session: the session id, provider, status, the character
/// and the live connection.
/// </summary>
public sealed record StreamSessionStartResponse(
    string StreamSessionId,
    string Provider,
    string Status,
    LauncherCharacter Character,
    StreamingConnection Live);
