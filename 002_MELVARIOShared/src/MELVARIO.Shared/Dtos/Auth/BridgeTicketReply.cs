namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Portal → Desktop, in reply to a <see cref="BridgeAnnounceReply"/> that
/// asked for a ticket.
/// </summary>
/// <param name="Ticket">A ticket the Desktop may redeem, or null.</param>
public sealed record BridgeTicketReply(string? Ticket);
