namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Asks the API to seal a handoff ticket for the calling account, for a
/// named audience.
/// </summary>
/// <param name="Audience">
/// Who the ticket is for — see <see cref="HandoffAudience"/>.
/// </param>
public sealed record IssueHandoffRequest(string Audience);
