using MELVARIO.Shared.Dtos.Auth;

namespace MELVARIO.Desktop.Services.Bridge;

/// <summary>
/// The narrow surface the partner/browser bridges call back into — the bridges only expose what this
/// declares.
/// </summary>
public interface IBridgeHost
{
    /// <summary>The bridge's account presence, straight from the server.</summary>
    Task<BridgePresence> PresenceAsync(CancellationToken ct);

    /// <summary>
    /// One-shot token mint for the browser bridge.
    /// </summary>
    Task<string> MintPortalTicketAsync(CancellationToken ct);

    /// <summary>
    /// A third-party app announcing itself.
    /// </summary>
    BridgeAnnounceReply Announce(BridgeAnnounce announce);
}
