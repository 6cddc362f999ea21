using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts.Authorization;

namespace EvveTec.Game.Services;

/// <summary>
/// Gives the tunnel its credentials from the signed-in session: the bearer is the session's access
/// token, and each route's game ticket is asked of the identity API with that token.
/// </summary>
public sealed class SessionTicketClient(LauncherIdentitySession session)
{
    public async Task<(string access, string game)> IssueAsync(string route, CancellationToken token)
    {
        var access = await session.GetAccessTokenAsync(token).ConfigureAwait(false);
        var ticket = await session.GetIdentityAsync<GameTicketResponse>("game-ticket/" + Uri.EscapeDataString(route), token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Identity API returned no game ticket.");
        return (access, ticket.Ticket);
    }

    public Task<string> CurrentBearerAsync(CancellationToken token) => session.GetAccessTokenAsync(token);
}
