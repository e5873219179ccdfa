/*
 * Runs a licence ownership transfer as three API posts in a fixed order: initiate (pull or push),
 * acknowledge, then route. Pull and push differ only in the initiate request, and both hand the
 * returned transfer id to one shared acknowledge-and-route step on the same client. A non-success
 * status at any step stops the chain and returns a Failed result carrying the API's error message
 * or a fallback text, so no later step is sent.
 */
namespace MELVARIO.Desktop.Services;

using MELVARIO.Shared.Dtos.Transfer;
using System.Net.Http.Json;

/// <summary>
/// Licence ownership transfer through the API: initiate (pull or push), record the
/// acknowledgement, then route. A route that does not complete comes back as
/// <see cref="OwnershipTransferResult.PendingReview"/> rather than an error.
/// </summary>
public sealed class OwnershipTransferService : IOwnershipTransferService
{
    private readonly IHttpClientFactory _httpFactory;

    public OwnershipTransferService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// Pulls <paramref name="licenceKey"/> to <paramref name="toAccountId"/>.
    /// </summary>
    public async Task<OwnershipTransferResult> PullAsync(
        Guid licenceKey, Guid? toAccountId, string acknowledgementText, CancellationToken ct = default)
    {
        // Each call takes the "melvario-api" named client from the factory and passes that same
        // instance on, so all three posts of one transfer go through it.
        var http = _httpFactory.CreateClient("melvario-api");
        var initiate = await http.PostAsJsonAsync(
            "api/v1/transfer/pull", new PullTransferRequest(licenceKey, toAccountId), ct);
        if (!initiate.IsSuccessStatusCode)
        {
            // The fallback text includes the numeric status; for example, a 409 response gives
            // "Transfer request failed (409)." as the fallback message.
            return OwnershipTransferResult.Failed(await ApiErrorReader.MessageAsync(
                initiate, $"Transfer request failed ({(int)initiate.StatusCode})."));
        }

        var initiated = await initiate.Content.ReadFromJsonAsync<PullTransferResponse>(ct);
        return await AcknowledgeAndRouteAsync(http, initiated.TransferId, acknowledgementText, ct);
    }

    /// <summary>
    /// Pushes <paramref name="licenceKey"/> to the account with <paramref name="recipientEmail"/>.
    /// </summary>
    public async Task<OwnershipTransferResult> PushAsync(
        Guid licenceKey, string recipientEmail, string acknowledgementText, CancellationToken ct = default)
    {
        var http = _httpFactory.CreateClient("melvario-api");
        // The two trailing nulls leave the push request's remaining fields unset, so only the
        // licence key and recipient email are supplied.
        var initiate = await http.PostAsJsonAsync(
            "api/v1/transfer/push",
            new PushTransferRequest(licenceKey, recipientEmail, null, null), ct);
        if (!initiate.IsSuccessStatusCode)
        {
            return OwnershipTransferResult.Failed(await ApiErrorReader.MessageAsync(
                initiate, $"Transfer failed ({(int)initiate.StatusCode})."));
        }

        var initiated = await initiate.Content.ReadFromJsonAsync<PushTransferResponse>(ct);
        return await AcknowledgeAndRouteAsync(http, initiated.TransferId, acknowledgementText, ct);
    }

    /// <summary>
    /// Records the acknowledgement, then routes the transfer; shared by both directions.
    /// </summary>
    private static async Task<OwnershipTransferResult> AcknowledgeAndRouteAsync(
        HttpClient http, Guid transferId, string acknowledgementText, CancellationToken ct)
    {
        var ack = await http.PostAsJsonAsync(
            $"api/v1/transfer/{transferId}/acknowledge",
            new TransferAckRequest(acknowledgementText), ct);
        if (!ack.IsSuccessStatusCode)
        {
            return OwnershipTransferResult.Failed(await ApiErrorReader.MessageAsync(
                ack, "Could not record the transfer acknowledgement."));
        }

        // The acknowledgement id read here is the only input to the route request, so route cannot
        // be posted until acknowledge succeeds.
        var acknowledged = await ack.Content.ReadFromJsonAsync<TransferAckResponse>(ct);

        // Route with the acknowledgement id.
        var route = await http.PostAsJsonAsync(
            $"api/v1/transfer/{transferId}/route",
            new RouteTransferRequest(acknowledged.AcknowledgementId), ct);
        if (!route.IsSuccessStatusCode)
        {
            return OwnershipTransferResult.Failed(await ApiErrorReader.MessageAsync(
                route, "Could not complete the transfer."));
        }

        var routed = await route.Content.ReadFromJsonAsync<RouteTransferResponse>(ct);
        // Outcome matching ignores case, so "Completed" and "completed" both give Completed true.
        // Any other outcome, for example "Review", gives PendingReview true with Error still null,
        // so Succeeded remains true.
        var completed = string.Equals(routed.Outcome, "completed", StringComparison.OrdinalIgnoreCase);
        // RecipientOverCap is copied from the route response as received, whether or not the
        // transfer completed.
        return new OwnershipTransferResult(
            Completed: completed, PendingReview: !completed, RecipientOverCap: routed.RecipientOverCap, Error: null);
    }
}
