namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Desktop → Portal, in reply to an announce.
/// </summary>
/// <param name="TicketRequested">
/// Whether the Desktop would like a ticket for the announced account. False
/// when it already holds one the API would accept, when there is nothing
/// signed in on the Desktop, or when the signed-in account is not the
/// announced one — a ticket returned then would authorise the wrong
/// account's work.
/// </param>
public sealed record BridgeAnnounceReply(bool TicketRequested);
