/*
 * Wraps the server's ECU, transfer, activity-log and reference-data endpoints in typed async
 * calls. Each method takes a fresh client named "melvario-api" from the factory, builds a relative
 * URL with free-text query values escaped, sends one request, throws on any non-success status and
 * deserialises the JSON body. No state is shared between calls, so they can run in any order. The
 * two catalogue lookups download the full list and drop inactive entries on the client.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using MELVARIO.Shared.Dtos.ActivityLog;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Dtos.Transfer;

namespace MELVARIO.Desktop.Services;

public sealed class EcuService : IEcuService
{
    /// <summary>
    /// Clients come from the factory under one name; the relative URLs below only resolve if that
    /// registration gives the client a base address.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<EcuService> _log;

    public EcuService(IHttpClientFactory httpFactory, ILogger<EcuService> log)
    {
        _httpFactory = httpFactory;
        _log = log;
    }

    public async Task<MyEcuPageResponse> GetMyEcusAsync(
        int page = 1, int pageSize = 25, string? search = null, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        // Example: page 2, pageSize 25 and search "a b" give
        // "api/v1/ecu/my-ecus?page=2&pageSize=25&search=a%20b". A null, empty or whitespace search
        // adds no parameter.
        var url = $"api/v1/ecu/my-ecus?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrWhiteSpace(search))
            url += "&search=" + Uri.EscapeDataString(search);

        var resp = await client.GetAsync(url, ct);
        // Any non-2xx status throws HttpRequestException before the body is read, so callers see a
        // failure as an exception, never as an empty page.
        resp.EnsureSuccessStatusCode();
        // The null-forgiving operator only quiets the compiler: a body of JSON null still reaches
        // the caller as null.
        return (await resp.Content.ReadFromJsonAsync<MyEcuPageResponse>(ct))!;
    }

    public async Task<IReadOnlyList<TunePickerItemDto>> GetTunesForModelAsync(
        Guid ecuModelId, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.GetAsync($"api/v1/reference-data/ecu-models/{ecuModelId}/tunes", ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<List<TunePickerItemDto>>(ct))!;
    }

    public async Task<NominateOwnerResponse> NominateOwnerAsync(
        NominateOwnerRequest request, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.PostAsJsonAsync("api/v1/ecu/nominate", request, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<NominateOwnerResponse>(ct))!;
    }

    public async Task<PushTransferResponse> TransferOutAsync(
        PushTransferRequest request, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.PostAsJsonAsync("api/v1/transfer/push", request, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<PushTransferResponse>(ct))!;
    }

    public async Task<PullTransferResponse> TransferInAsync(
        PullTransferRequest request, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.PostAsJsonAsync("api/v1/transfer/pull", request, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<PullTransferResponse>(ct))!;
    }

    public async Task SendServiceEmailAsync(Guid licenceKey, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        // The POST has no body: the licence key travels in the path, and the response is only
        // checked for success.
        var resp = await client.PostAsync($"api/v1/ecu/{licenceKey}/send-service-email", null, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<WorkedOnEcuResponse> GetWorkedOnEcusAsync(
        int page = 1, int pageSize = 25, string? search = null, CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        // excludeOwned=true is sent on every call; owned ECUs are fetched through GetMyEcusAsync
        // instead.
        var url = $"api/v1/activitylog/worked-on-ecus?page={page}&pageSize={pageSize}&excludeOwned=true";
        if (!string.IsNullOrWhiteSpace(search))
            url += "&search=" + Uri.EscapeDataString(search);

        var resp = await client.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<WorkedOnEcuResponse>(ct))!;
    }

    public async Task<IReadOnlyList<SupportedEcuRowDto>> GetSupportedEcusAsync(
        string? engineModel = null,
        Guid? ecuModelId = null,
        string? harness = null,
        string? manufacturer = null,
        bool includeAll = false,
        CancellationToken ct = default)
    {
        // Filters are added only when set, in a fixed order. Example: engineModel "X 1" with
        // includeAll true gives "?engineModel=X%201&includeAll=true"; with no filters the URL
        // carries no "?".
        var queryParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(engineModel))
            queryParts.Add("engineModel=" + Uri.EscapeDataString(engineModel));
        if (ecuModelId.HasValue)
            queryParts.Add($"ecuModelId={ecuModelId.Value}");
        if (!string.IsNullOrWhiteSpace(harness))
            queryParts.Add("harness=" + Uri.EscapeDataString(harness));
        if (!string.IsNullOrWhiteSpace(manufacturer))
            queryParts.Add("manufacturer=" + Uri.EscapeDataString(manufacturer));
        if (includeAll)
            queryParts.Add("includeAll=true");

        var url = "api/v1/reference-data/supported-ecus" +
                  (queryParts.Count > 0 ? "?" + string.Join("&", queryParts) : "");

        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<List<SupportedEcuRowDto>>(ct))!;
    }

    public async Task<IReadOnlyList<EcuModelSummaryDto>> GetEcuModelsAsync(CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.GetAsync("api/v1/reference-data/ecu-models/summary", ct);
        resp.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list, so the filter below never sees null.
        var all = await resp.Content.ReadFromJsonAsync<List<EcuModelSummaryDto>>(ct)
                  ?? new List<EcuModelSummaryDto>();
        // Only active models are returned; inactive ones are dropped here after the whole summary
        // list has arrived.
        return all.Where(m => m.IsActive).ToList();
    }

    public async Task<IReadOnlyList<EngineDto>> GetEnginesAsync(CancellationToken ct = default)
    {
        var client = _httpFactory.CreateClient("melvario-api");
        var resp = await client.GetAsync("api/v1/reference-data/engines", ct);
        resp.EnsureSuccessStatusCode();
        var all = await resp.Content.ReadFromJsonAsync<List<EngineDto>>(ct)
                  ?? new List<EngineDto>();
        // Same client-side filter as the models: only engines marked active are returned.
        return all.Where(e => e.IsActive).ToList();
    }
}
