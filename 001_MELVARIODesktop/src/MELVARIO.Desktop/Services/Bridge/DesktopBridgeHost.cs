/*
 * Answers the loopback bridge from the desktop's sign-in state. Presence reports the current user,
 * a portal ticket is minted by posting a hand-off request through the authenticated melvario-api
 * client, and an announce is recorded in PortalPresence.
 */
using System.Net.Http.Json;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Shared.Dtos.Auth;

namespace MELVARIO.Desktop.Services.Bridge;

/// <summary>
/// What the loopback bridge may ask of the desktop: who is signed in, a portal ticket for that
/// session, and the portal's announce.
/// </summary>
public sealed class DesktopBridgeHost(IAuthService auth, PortalPresence presence, IHttpClientFactory httpFactory) : IBridgeHost
{
    /// <summary>
    /// An AccountId that is not a GUID is still reported as present, with a null id.
    /// </summary>
    public Task<BridgePresence> PresenceAsync(CancellationToken ct) =>
        Task.FromResult(auth.CurrentUser is { } user
            ? new BridgePresence(true, Guid.TryParse(user.AccountId, out var id) ? id : null, user.Email, user.Name)
            : BridgePresence.Nobody);

    public async Task<string> MintPortalTicketAsync(CancellationToken ct)
    {
        var http = httpFactory.CreateClient("melvario-api");
        using var resp = await http.PostAsJsonAsync("api/v1/auth/handoff", new IssueHandoffRequest(HandoffAudience.Portal), ct);
        // A refusal carries the API's message, else a fallback with the status, such as "No portal
        // ticket (403).".
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await ApiErrorReader.MessageAsync(resp, $"No portal ticket ({(int)resp.StatusCode})."));
        var issued = await resp.Content.ReadFromJsonAsync<IssueHandoffResponse>(ct);
        return issued?.Ticket ?? throw new InvalidOperationException("No portal ticket.");
    }

    public BridgeAnnounceReply Announce(BridgeAnnounce announce)
    {
        presence.Announce(announce);
        // The reply asks for a ticket only when this announce brought none and the desktop is
        // waiting for one.
        return new BridgeAnnounceReply(announce.Ticket is null && presence.TicketWanted);
    }
}
