namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Asks the API to turn a handoff ticket into a renewable session.
/// </summary>
/// <param name="Ticket">The ticket, as received from the other tool.</param>
/// <param name="Audience">
/// The caller's own audience — see <see cref="HandoffAudience"/>.
/// </param>
public sealed record RedeemHandoffRequest(string Ticket, string Audience);
