namespace EvveTec.Launcher.Contracts.Authorization;

/// <summary>
/// A one-route ticket from the identity API; the game gateway admits a tunnel only for the route it
/// was issued for.
/// </summary>
public sealed record GameTicketResponse(string Route, string Ticket);
