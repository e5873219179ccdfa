namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Portal → Desktop, on launch. The Desktop records the account as its
/// presence and decides whether it needs a handoff ticket to act on the
/// user's behalf over the API. It asks only when it cannot already — which
/// is the whole point: announce first, ticket only if needed.
/// </summary>
/// <param name="AccountId">Portal account identifier.</param>
/// <param name="Email">Account email, for display only.</param>
/// <param name="Name">Account display name, for display only.</param>
/// <param name="Ticket">
/// A handoff ticket already in hand, when the Portal holds one still valid.
/// The Desktop then has nothing to ask for and stays silent in reply, saving
/// a round trip and keeping a ticket out of any message a reply could expose.
/// Null when there is no ticket yet.
/// </param>
public sealed record BridgeAnnounce(Guid AccountId, string Email, string Name, string? Ticket);
