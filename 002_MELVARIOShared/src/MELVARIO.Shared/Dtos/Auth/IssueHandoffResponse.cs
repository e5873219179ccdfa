namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// The API's answer to an <see cref="IssueHandoffRequest"/>.
/// </summary>
/// <param name="Ticket">
/// The sealed ticket. Opaque to the caller, who only passes it along.
/// </param>
/// <param name="ExpiresAt">
/// When the ticket stops being redeemable, so the caller knows when to
/// stop offering it.
/// </param>
public sealed record IssueHandoffResponse(string Ticket, DateTimeOffset ExpiresAt);
