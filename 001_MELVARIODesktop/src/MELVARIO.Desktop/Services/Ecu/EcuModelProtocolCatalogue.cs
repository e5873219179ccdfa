using Microsoft.Extensions.Logging;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Ecu;
using System.Net.Http.Json;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The platform's <c>ECUModel</c> catalogue together with its protocols.
///
/// The platform owns the model-to-protocol assignment. Detection treats the catalogued
/// protocol as authoritative and probes only for a model missing from the catalogue.
///
/// An UNREACHABLE platform is not "no metadata". Callers treat a null return as "probe
/// everything", which is safe; an exception here would leave the operator with nothing to
/// act on. Every failure degrades to the probe path.
///
/// Thread-safe: loading is serialised, and the cache is refreshed in place.
/// </summary>
public sealed class EcuModelProtocolCatalogue(
    IHttpClientFactory httpFactory,
    ILogger<EcuModelProtocolCatalogue> log) : IEcuModelProtocolCatalogue
{
    /// <summary>
    /// How long a loaded catalogue is trusted before it is fetched again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A lookup of a model not yet in the catalogue forces one refetch, but no more often
    /// than this. Without it a stuck platform would be called on every lookup while it is down.
    /// </summary>
    private static readonly TimeSpan MissReloadCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// There is one loader at a time. A caller that arrives during a fetch waits for it and then
    /// usually finds a fresh cache.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _missLock = new();

    private Dictionary<string, Guid>? _protocolByPartNumber;
    private Dictionary<string, int>? _melvarioBaseIdByPartNumber;
    private Dictionary<Guid, ProtocolProfile>? _profileById;
    private List<ProtocolProfile>? _probeOrder;
    private List<ProtocolProfile>? _allProfiles;
    private DateTimeOffset _loadedAt;
    /// <summary>
    /// Starting at MinValue means the first miss is never held back by the cooldown.
    /// </summary>
    private DateTimeOffset _lastMissReloadAt = DateTimeOffset.MinValue;

    /// <summary>
    /// The model numbers the catalogue knew when it last loaded. A part number absent from
    /// this set is a model the cache has never heard of, not one that merely has no protocol.
    /// </summary>
    private HashSet<string>? _knownPartNumbers;

    /// <summary>Injectable clock so cache and cooldown tests are deterministic.</summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    public async Task<ProtocolProfile?> ProfileForAsync(
        string? binEcuModelNumber,
        CancellationToken ct = default)
    {
        // Keys are trimmed here and when the map is built, and compared case-insensitively. " ab12
        // " and "AB12" therefore find the same model.
        var key = binEcuModelNumber?.Trim();
        if (string.IsNullOrEmpty(key) || !await EnsureKnowsAsync(key, ct))
        {
            return null;
        }

        // A model whose protocol was inactive or had unusable parameters has an id with no
        // profile, so it also resolves to null.
        return _protocolByPartNumber!.TryGetValue(key, out var id)
            && _profileById!.TryGetValue(id, out var profile)
            ? profile
            : null;
    }

    public async Task<int?> MelvarioBaseIdForAsync(string? binEcuModelNumber, CancellationToken ct = default)
    {
        var key = binEcuModelNumber?.Trim();
        if (string.IsNullOrEmpty(key) || !await EnsureKnowsAsync(key, ct))
        {
            return null;
        }

        return _melvarioBaseIdByPartNumber!.TryGetValue(key, out var id) ? id : null;
    }

    /// <summary>
    /// Brings the cache up to date enough to answer about this model.
    ///
    /// A model this cache has never heard of forces a refetch, bounded by the cooldown so
    /// the worst case stays cheap.
    /// </summary>
    private async Task<bool> EnsureKnowsAsync(string key, CancellationToken ct)
    {
        if (!await EnsureLoadedAsync(force: false, ct))
        {
            return false;
        }

        if (_knownPartNumbers!.Contains(key))
        {
            return true;
        }

        // Unknown to the cache: refetch once, unless a refetch for a miss ran within the
        // cooldown, in which case answer from the cache as it stands.
        lock (_missLock)
        {
            // The timestamp is taken under the lock before the refetch. Concurrent misses within
            // 30 seconds answer from the cache, so only one of them refetches.
            if (Clock() - _lastMissReloadAt < MissReloadCooldown)
            {
                // The model stays unknown here, so the caller's lookup misses and returns null.
                return true;
            }

            _lastMissReloadAt = Clock();
        }

        // A successful reload does not promise the model is now known. The lookup that follows may
        // still miss.
        return await EnsureLoadedAsync(force: true, ct);
    }

    public async Task<IReadOnlyList<ProtocolProfile>> ProbeOrderAsync(CancellationToken ct = default) =>
        await EnsureLoadedAsync(force: false, ct) ? _probeOrder! : [];

    public async Task<IReadOnlyList<ProtocolProfile>> AllProfilesAsync(CancellationToken ct = default) =>
        await EnsureLoadedAsync(force: false, ct) ? _allProfiles! : [];

    // ------------------------------------------------------------------ loading ---

    /// <summary>
    /// Returns true when a usable catalogue is loaded.
    ///
    /// Protocols and models are fetched as a pair: half a catalogue (protocols without the
    /// model map) is worse than none, so a failure of either keeps the previous cache.
    /// </summary>
    private async Task<bool> EnsureLoadedAsync(bool force, CancellationToken ct)
    {
        // The wait is outside the try, so a cancelled wait never releases a slot it never took.
        await _gate.WaitAsync(ct);
        try
        {
            // Fields are assigned only together, after both fetches succeed. A non-null
            // _profileById therefore means a complete catalogue.
            if (!force && _profileById is not null && Clock() - _loadedAt < CacheTtl)
            {
                return true;
            }

            var http = httpFactory.CreateClient("melvario-api");

            // The make map is fetched with the protocols that reference it, because a
            // protocol carries only the manufacturer's id.
            var makes = await FetchManufacturerNamesAsync(http, ct);

            // Failure to get the protocols throws out of this call, and the catch below keeps the
            // old cache. A non-success status returns null instead.
            var protocols = await FetchProtocolsAsync(http, makes, ct);
            if (protocols is null)
            {
                // Keep the previous cache rather than wiping a good one on a transient
                // failure.
                return _profileById is not null;
            }

            var models = await FetchModelMapAsync(http, ct);
            if (models is null)
            {
                return _profileById is not null;
            }

            // Nothing is replaced until both halves are in hand, so readers never see new
            // protocols paired with an old model map.
            _profileById = protocols;
            _protocolByPartNumber = models.Value.ProtocolByPartNumber;
            _melvarioBaseIdByPartNumber = models.Value.MelvarioBaseIdByPartNumber;
            _knownPartNumbers = models.Value.Known;
            _probeOrder = protocols.Values
                .Where(p => p.IsProbeable)
                .OrderBy(p => p.TryOrder)
                .ToList();
            // Protocols with no number sort last, and ties are broken by id. Numbers 2, null and 1
            // come out as 1, 2, null.
            _allProfiles = protocols.Values
                .OrderBy(p => p.ProtocolNumber ?? int.MaxValue)
                .ThenBy(p => p.ProtocolId)
                .ToList();
            _loadedAt = Clock();

            log.LogDebug(
                "Protocol catalogue loaded: {Profiles} profile(s), {Probeable} probeable, {Models} model(s)",
                _profileById.Count,
                _probeOrder.Count,
                _protocolByPartNumber.Count);

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancel; an HTTP timeout is a failure like any other.
            throw;
        }
        catch (Exception ex)
        {
            // Keep whatever cache there was; with none, lookups return null and detection
            // probes. Never reclassify an unreachable platform as "no protocol".
            log.LogDebug(ex, "Protocol catalogue fetch failed; detection will probe");
            return _profileById is not null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Manufacturer names keyed by id, from the reference-data endpoint. Empty on any
    /// failure.
    /// </summary>
    private async Task<Dictionary<Guid, string>> FetchManufacturerNamesAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            var res = await http.GetAsync("api/v1/reference-data/manufacturers", ct);
            if (!res.IsSuccessStatusCode)
            {
                return [];
            }

            // A null body counts as an empty list rather than a failure.
            var rows = await res.Content.ReadFromJsonAsync<List<ManufacturerDto>>(ct) ?? [];
            return rows.ToDictionary(m => m.ManufacturerId, m => m.Name);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancel; an HTTP timeout is a failure like any other.
            throw;
        }
        catch (Exception ex)
        {
            // Missing names only leave ManufacturerName null on each profile. The catalogue still
            // loads.
            log.LogDebug(ex, "Manufacturer names unavailable; sweep failures will not name a make");
            return [];
        }
    }

    private async Task<Dictionary<Guid, ProtocolProfile>?> FetchProtocolsAsync(
        HttpClient http,
        Dictionary<Guid, string> makes,
        CancellationToken ct)
    {
        var res = await http.GetAsync("api/v1/reference-data/protocols", ct);
        if (!res.IsSuccessStatusCode)
        {
            log.LogDebug("Protocol list unavailable ({Status}); detection will probe", (int)res.StatusCode);
            return null;
        }

        var protocols = await res.Content.ReadFromJsonAsync<List<ProtocolDto>>(ct) ?? [];

        var profiles = new Dictionary<Guid, ProtocolProfile>();
        foreach (var dto in protocols)
        {
            // Inactive protocols are left out entirely. Models that point at them resolve to no
            // profile.
            if (!dto.IsActive)
            {
                continue;
            }

            // Parameter fields are read null-conditionally, so a profile is still built when
            // parsing succeeds without a parameters object.
            if (!ProtocolParametersCodec.TryParse(dto.Parameters, out var parameters, out var error))
            {
                log.LogWarning("Protocol {Name} has unusable parameters and will be ignored: {Error}", dto.Name, error);
                continue;
            }

            profiles[dto.ProtocolId] = new ProtocolProfile(
                dto.ProtocolId,
                dto.ProtocolNumber,
                dto.ManufacturerId,
                dto.ManufacturerId is { } mid && makes.TryGetValue(mid, out var name) ? name : null,
                dto.TryOrder,
                parameters?.BinSizeBytes,
                parameters?.Regions,
                parameters?.Detection,
                parameters?.RcReset);
        }

        return profiles;
    }

    private async Task<(Dictionary<string, Guid> ProtocolByPartNumber,
        Dictionary<string, int> MelvarioBaseIdByPartNumber,
        HashSet<string> Known)?> FetchModelMapAsync(HttpClient http, CancellationToken ct)
    {
        var res = await http.GetAsync("api/v1/reference-data/ecu-models/summary", ct);
        if (!res.IsSuccessStatusCode)
        {
            log.LogDebug("ECU model catalogue unavailable ({Status}); detection will probe", (int)res.StatusCode);
            return null;
        }

        var models = await res.Content
            .ReadFromJsonAsync<List<EcuModelSummaryDto>>(ct) ?? [];

        var protocols = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var baseIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in models)
        {
            // Inactive or blank models are not added to the known set. A lookup of one counts as a
            // miss and triggers the cooldown-bounded refetch.
            if (!model.IsActive || string.IsNullOrWhiteSpace(model.BinEcuModelNumber))
            {
                continue;
            }

            known.Add(model.BinEcuModelNumber.Trim());

            // The indexer overwrites, so if a part number appears twice the later row wins.
            if (model.MelvarioBaseId is { } baseId)
            {
                baseIds[model.BinEcuModelNumber.Trim()] = baseId;
            }

            if (model.ProtocolId is { } protocolId)
            {
                protocols[model.BinEcuModelNumber.Trim()] = protocolId;
            }
        }

        return (protocols, baseIds, known);
    }
}
