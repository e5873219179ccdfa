using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Domain.Interfaces;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Orchestrates an ECU detection: read via <see cref="IEcuInterface.ReadForDetectionAsync"/>,
/// resolve via the API ECU resolve endpoint, expose the resulting state and data to the UI.
///
/// Detection sits on top of <see cref="IEcuInterface.ReadForDetectionAsync"/>, which owns the
/// hardware session for the read. Detection never erases or writes.
/// </summary>
public sealed class EcuDetectionService : IEcuDetectionService
{
    private readonly IEcuInterface _ecu;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<EcuDetectionService> _log;
    private string? _lastPartNumber;
    // The part number the diagnostic identify reports, kept apart from the memory-bound
    // _lastPartNumber so a later confirm can compare identify against identify.
    // Null until a detection has recorded one.
    private string? _lastIdentPartNumber;
    private string? _lastTuneIdHex;
    private string? _lastAuditBlockHex;
    private string? _lastAlnovexKeyHex;
    private Guid? _nomineeAccountId;
    private bool _nomineeIsInline;

    // Optional — only wired in DI for hardware builds (the protocol catalogue, the
    // flash log) and the programmer display. Identify-first tests build the service
    // directly and pass none; every one is null-safe.
    private readonly IEcuModelProtocolCatalogue? _protocolCatalogue;
    private readonly IFlashLogService? _flashLog;
    private readonly IProgrammerDisplay? _display;
    private readonly IDeviceService? _devices;

    public string? DetectedPartNumber => _lastPartNumber;

    /// <summary>
    /// Sets the customer account whose virgin TuneId nominees reconcile against.
    /// Forwarded on every resolve call so a later refresh still offers the nominee pool.
    /// </summary>
    public void SetNomination(Guid? nomineeAccountId) => _nomineeAccountId = nomineeAccountId;

    /// <summary>
    /// Marks the customer-entry nomination as an inline decision; false clears it.
    /// Forwarded on every resolve call.
    /// </summary>
    public void SetNomineeIsInline(bool isInline) => _nomineeIsInline = isInline;

    public EcuDetectionState State { get; private set; } = EcuDetectionState.Idle;
    public DetectedEcuProfile? DetectedEcu { get; private set; }
    public ResolveEcuResponse? Resolution { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>Model number for an UnknownEcu detection; null when the read yielded none.</summary>
    public string? UnknownModelNumber { get; private set; }

    /// <summary>Reported serial/discernment/SCC for an UnknownEcu detection; null otherwise.</summary>
    public ReportedEcuIdentity? ReportedIdentity { get; private set; }

    /// <summary>The unit's licence key as the detection read observed it, or null when unreadable.</summary>
    public string? DetectedLicenceKeyHex { get; private set; }

    /// <summary>The audit block observed on the read; survives after the unit is resolved (Resolution / DetectedEcu don't carry it).</summary>
    public string? DetectedAuditBlockHex => _lastAuditBlockHex;

    public int DetectionProgress { get; private set; }

    /// <summary>The step detection is on right now.</summary>
    public EcuDetectionPhase Phase { get; private set; } = EcuDetectionPhase.Starting;

    /// <summary>The read found the ECU's memory blank (erased). Taken from every read that
    /// reaches resolution and cleared by <see cref="Reset"/>.</summary>
    public bool ChipErased { get; private set; }

    public event EventHandler? StateChanged;
    public event EventHandler? DetectionProgressChanged;

    public EcuDetectionService(
        IEcuInterface ecu,
        IHttpClientFactory httpFactory,
        ILogger<EcuDetectionService> log,
        IEcuModelProtocolCatalogue? protocolCatalogue = null,
        IFlashLogService? flashLog = null,
        IDeviceService? devices = null,
        IProgrammerDisplay? display = null)
    {
        _ecu = ecu;
        _httpFactory = httpFactory;
        _log = log;
        _protocolCatalogue = protocolCatalogue;
        _flashLog = flashLog;
        _display = display;
        _devices = devices;
    }

    /// <summary>
    /// Writes the detect screen's outcome line (component "Detect"): ecu_detected /
    /// known | new_unit | unknown_model | erased_chip, or ecu_detection_failed / failed.
    /// Fire-and-forget — detection outcomes never throw at the UI. Skipped with no log
    /// sink or no known programmer device.
    /// </summary>
    private async Task RecordDetectionOutcomeAsync(
        string eventType, string outcome, string? reason,
        Guid? licenceKey = null, Guid? binFileId = null)
    {
        // Both a log sink and a known programmer device id are required. Without either, nothing
        // is written.
        if (_flashLog is null || _devices?.ProgrammerDeviceId is not { } deviceId) return;
        try
        {
            await _flashLog.RecordAsync(new FlashLogEntry(
                Timestamp: DateTimeOffset.UtcNow,
                Operation: "Detect",
                LicenceKey: licenceKey, BinFileId: binFileId, ProgrammerDeviceId: deviceId,
                EntryId: Guid.NewGuid(),
                Event: eventType, Outcome: outcome, Reason: reason, VoltageMillivolts: null));
        }
        catch (Exception ex)
        {
            // Swallowed so that a failed log write never changes the detection's outcome.
            _log.LogWarning(ex, "Detection outcome {Event} not recorded", eventType);
        }
    }

    /// <summary>
    /// Identify-first branch choice. Asks the ECU's diagnostic identify for the
    /// model number and, when it yields a real one and the catalogue has a
    /// protocol pinned for it, returns that protocol. Every other outcome —
    /// diagnostic silent, a blanked "?" part number, no catalogue, a catalogue miss
    /// — answers with no profile, leaving the caller to probe the protocols.
    /// The detect never fails on an identity error.
    /// </summary>
    private async Task<(bool IdentAttempted, EcuIdentInfo? Ident, ProtocolProfile? Profile)> IdentifyForProtocolChoiceAsync(CancellationToken ct)
    {
        if (_protocolCatalogue is null) return (false, null, null);

        EcuIdentInfo ident;
        // Cancellation is rethrown so that StartAsync lands in Idle. Any other identify failure
        // only means the protocols are probed.
        try { ident = await _ecu.GetEcuIdentAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Identify failed; probing protocols");
            return (true, null, null);
        }

        var part = ident.PartNumber?.Trim();
        // A part containing "?" is treated as blanked, not as a catalogue key.
        if (!HasCleanPartNumber(part))
        {
            // No model number. The whole ident is still handed back so a serial or
            // discernment it carried can be shown for the unit.
            _log.LogDebug("Identify gave no clean part number; probing protocols");
            return (true, ident, null);
        }

        ProtocolProfile? profile;
        try { profile = await _protocolCatalogue.ProfileForAsync(part, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Catalogue lookup failed; probing protocols");
            return (true, ident, null);
        }

        if (profile is null) _log.LogDebug("No catalogue protocol for {Part}; probing protocols", part);
        return (true, ident, profile);
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The detect screen's outcome line is recorded once, in the finally, against
        // whatever state the run landed in.
        try
        {
        try
        {
            // Cleared before the Detecting state is raised, so subscribers never pair Detecting
            // with the previous run's resolution or key.
            Resolution = null;
            DetectedLicenceKeyHex = null;
            SetState(EcuDetectionState.Detecting);
            SetPhase(EcuDetectionPhase.Starting);
            SetProgress(0);
            ReportedIdentity = null;

            // Identify-first: when a diagnostic identify names a model the catalogue
            // already knows, pin its protocol for the read. Every other outcome —
            // diagnostic silent, a blanked "?" part number, no catalogue entry — falls
            // through to probing the protocols.
            if (_protocolCatalogue is not null)
                SetPhase(EcuDetectionPhase.Identifying);
            var (identAttempted, preIdent, identProfile) = await IdentifyForProtocolChoiceAsync(ct);
            // identAttempted is false when there is no catalogue, so this message only appears
            // when an identify actually ran.
            if (identAttempted && !HasCleanPartNumber(preIdent?.PartNumber?.Trim()))
                _log.LogInformation("Diagnostic identify returned no usable model number; " +
                    "falling back to probing each protocol in turn");

            SetProgress(10);
            SetPhase(EcuDetectionPhase.Reading);

            using var readingScope = _display?.Show(ProgrammerActivity.Reading);
            EcuDetectionRead det;
            try
            {
                var progress = new Progress<int>(p =>
                {
                    // The read reports 0–100 and this maps it onto the 15–75 band of the overall
                    // bar: p = 0 gives 15, p = 50 gives 45, p = 100 gives 75, which is where
                    // ResolveReadAsync picks up.
                    var pct = 15 + (int)(p * 0.6);
                    // Only forward moves are applied. Progress<int> posts its callbacks through
                    // the captured context, so a late one could otherwise drag the bar back below
                    // a value already shown.
                    if (pct > DetectionProgress) SetProgress(pct);
                });
                det = await _ecu.ReadForDetectionAsync(progress, ct, identProfile);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Releases the Reading display before the Error state is raised, so subscribers
                // never see the error while the programmer still shows Reading.
                readingScope?.Dispose();
                _log.LogError(ex, "ECU read failed during detection");
                ErrorMessage = "ECU read failed: " + ex.Message;
                SetState(EcuDetectionState.Error);
                return;
            }
            // Ends the Reading display as soon as the read returns, so the programmer does not
            // show Reading while the resolve call is in flight. The using declaration alone would
            // release it only when the method ends.
            readingScope?.Dispose();

            await ResolveReadAsync(det, identAttempted, preIdent, ct);
        }
        catch (OperationCanceledException)
        {
            // Idle records no outcome in the finally.
            SetState(EcuDetectionState.Idle);
        }
        catch (Exception ex)
        {
            // Safety net: an unhandled local/configuration error must not crash the
            // app — surface it so the cause is visible, detection stays usable, and
            // it's logged.
            _log.LogError(ex, "Unexpected error during ECU detection");
            ErrorMessage = ex.Message;
            SetState(EcuDetectionState.Error);
        }
        }
        finally
        {
            // Runs on every exit, including early returns and cancellation. An Idle or
            // still-Detecting state records nothing, so a cancelled run leaves no outcome line.
            await RecordDetectionOutcomeForStateAsync();
        }
    }

    public async Task StartFromReadAsync(SecondDetectResult second, CancellationToken ct = default)
    {
        // Resolve straight off the read the second detect saw, with no further handshake,
        // so the resolution stays on the protocol that read was made with. Without a read,
        // a full detection runs instead.
        if (second.Read is null) { await StartAsync(ct); return; }
        try
        {
        try
        {
            Resolution = null;
            DetectedLicenceKeyHex = null;
            SetState(EcuDetectionState.Detecting);
            SetPhase(EcuDetectionPhase.Resolving);
            SetProgress(0);
            ReportedIdentity = null;
            // identAttempted is passed as true so ResolveReadAsync does not issue a second
            // identify on the bus. When second.Ident is null, the ident falls back to the read's
            // serial alone.
            await ResolveReadAsync(second.Read, identAttempted: true, preIdent: second.Ident, ct);
        }
        catch (OperationCanceledException)
        {
            SetState(EcuDetectionState.Idle);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unexpected error resolving a detection from the second detect's read");
            ErrorMessage = ex.Message;
            SetState(EcuDetectionState.Error);
        }
        }
        finally
        {
            await RecordDetectionOutcomeForStateAsync();
        }
    }

    /// <summary>Resolves an ECU detection read against the API — the half of detection <see cref="StartAsync"/> and <see cref="StartFromReadAsync"/> share.</summary>
    private async Task ResolveReadAsync(
        EcuDetectionRead det, bool identAttempted, EcuIdentInfo? preIdent, CancellationToken ct)
    {
        SetProgress(75);
        // Set before any early return, so Error and UnknownEcu outcomes also carry it.
        // RecordDetectionOutcomeForStateAsync uses it to choose erased_chip over unknown_model.
        ChipErased = det.ChipErased;

        var modelNumber = det.ModelNumber;
        // A read error only counts when no model number came back. A read that yielded a model
        // number alongside an error still goes on to resolve.
        if (string.IsNullOrEmpty(modelNumber) && det.Error is not null)
        {
            // The read flagged a hard error. Never surface the read as a new/empty unit here.
            //
            // NoResponse — a bus where nothing answered on any protocol — is reported not as
            // a detection fault but as "no ECU connected": a missing, unpowered or
            // disconnected ECU presents identically to an unreadable one.
            // Guarded on the part number too: a diagnostic that did identify the unit is an
            // ECU, never "no ECU connected".
            var identedPart = preIdent?.PartNumber?.Trim();
            // Both conditions must hold. NoResponse with a clean identified part number falls
            // through to the "identified but memory unreadable" message below.
            if (det.NoResponse && !HasCleanPartNumber(identedPart))
            {
                ErrorMessage =
                    "No ECU is communicating.\n\n" +
                    "Nothing answered the programmer on any protocol. This is what a " +
                    "missing, unpowered or disconnected ECU looks like — it is NOT an " +
                    "unknown model, so there is nothing to submit to Talbetro.\n\n" +
                    "Check the harness connection and that the ECU has power (ignition on), " +
                    "then Detect again. If it repeats with an ECU connected and powered, " +
                    "contact Talbetro and include the debug log.\n\nNothing was written.";
                Resolution = null;
                SetState(EcuDetectionState.Error);
                return;
            }

            var ecuLabel = HasCleanPartNumber(identedPart)
                ? $"ECU {identedPart} was identified over the diagnostic port, but its memory could not be read."
                : "The ECU's memory could not be read.";
            ErrorMessage = $"{ecuLabel}\n\n{det.Error}\n\nNothing was written. Re-detect; if it repeats, contact Talbetro and include the debug log.";
            Resolution = null;
            SetState(EcuDetectionState.Error);
            return;
        }

        // No model number and no error: the unit is reported as unknown with UnknownModelNumber
        // null, and only the serial and identify fields describe it.
        if (string.IsNullOrEmpty(modelNumber))
        {
            UnknownModelNumber = null;
            Resolution = null;
            ReportedIdentity = ReportedEcuIdentity.From(det.Serial, preIdent?.Discernment, preIdent?.Scc);
            SetState(EcuDetectionState.UnknownEcu);
            return;
        }

        // Recorded before the resolve call. The refresh, confirm and verify paths therefore work
        // off this read even when the API call below fails.
        _lastPartNumber = modelNumber;
        _lastTuneIdHex = det.TuneIdHex;
        _lastAuditBlockHex = det.AuditBlockHex;
        _lastAlnovexKeyHex = det.AlnovexKeyHex;
        var licenceKeyHex = det.LicenceKeyHex;
        DetectedLicenceKeyHex = licenceKeyHex;

        // Cross-check: the memory read gives the model number one way, the YDIS
        // diagnostic identify gives it another. A disagreement is logged only,
        // never fatal — the API still resolves off the memory read's model number.
        if (!identAttempted) SetPhase(EcuDetectionPhase.Identifying);
        // Fallback when no identify ran or it failed: only the memory read's serial is known, with
        // no part number, discernment or SCC.
        var ident = preIdent ?? new EcuIdentInfo(det.Serial, null, null);
        if (!identAttempted)
        {
            try { ident = await _ecu.GetEcuIdentAsync(ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.LogDebug(ex, "Identify failed; resolving off the memory read alone"); }
        }
        SetProgress(80);
        // No marker set is passed here, so the default markers canonicalise both sides. A blank or
        // "?" identify part never counts as a mismatch.
        if (PartNumberMismatch(modelNumber, ident.PartNumber))
        {
            _log.LogWarning(
                "Part-number cross-check mismatch: bin block = {Block}, YDIS identify = {Ydis}",
                modelNumber, ident.PartNumber);
        }
        // A blank or "?" identify part is stored as null. ConfirmSameEcuAsync then has no identify
        // baseline and compares memory-read model numbers instead.
        _lastIdentPartNumber = HasCleanPartNumber(ident.PartNumber) ? ident.PartNumber!.Trim() : null;

        SetPhase(EcuDetectionPhase.Resolving);
        EcuDetectionState nextState;
        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            var response = await client.PostAsJsonAsync(
                "api/v1/ecu/resolve",
                new ResolveEcuRequest(modelNumber, licenceKeyHex, ProgrammerDeviceId: null, DeviceReadiness.Ready,
                    AlnovexKeyHex: det.AlnovexKeyHex, TuneIdHex: det.TuneIdHex, AuditBlockHex: det.AuditBlockHex,
                    NominatedOwnerAccountId: _nomineeAccountId, NomineeIsInline: _nomineeIsInline,
                    Manufacturer: null, Serial: det.Serial), ct);

            if (!response.IsSuccessStatusCode)
            {
                ErrorMessage = $"API resolve returned {(int)response.StatusCode}.";
                SetState(EcuDetectionState.Error);
                return;
            }

            var data = await response.Content.ReadFromJsonAsync<ResolveEcuResponse>(ct);
            if (data is null)
            {
                ErrorMessage = "Empty response from API.";
                SetState(EcuDetectionState.Error);
                return;
            }

            SetProgress(100);
            Resolution = data;

            // The API does not know this model. The model number is kept for the unknown-model
            // outcome, and serial, discernment and SCC are reported from whichever source had
            // them.
            if (data.EcuModelId is null)
            {
                UnknownModelNumber = modelNumber;
                ReportedIdentity = ReportedEcuIdentity.From(det.Serial ?? ident.Serial, ident.Discernment, ident.Scc);
                SetState(EcuDetectionState.UnknownEcu);
                return;
            }

            DetectedEcu = new DetectedEcuProfile(
                CustomerEcuId: data.Ecu?.LicenceKey ?? Guid.Empty,
                MelvarioId: data.Ecu?.LicenceKey.ToString() ?? "(new unit)",
                EcuModelId: data.EcuModelId,
                EcuModelName: data.Ecu?.EcuModel ?? data.ModelNumber,
                EcuModelManufacturer: data.Ecu?.Engine,
                EcuModelProtocol: null,
                HasOriginalBin: data.Ecu?.InstalledTune is not null,
                Serial: det.Serial ?? ident.Serial,
                Discernment: ident.Discernment,
                Scc: ident.Scc,
                // The API's size is authoritative — fall back to what the ECU reported.
                BinSizeBytes: data.BinSizeBytes > 0 ? data.BinSizeBytes : det.BinSizeBytes,
                ChecksumType: data.ChecksumType,
                AlnovexKeyHex: det.AlnovexKeyHex);

            // The model is known either way. A null Ecu means no customer unit matched yet.
            nextState = data.Ecu is null ? EcuDetectionState.NewUnit : EcuDetectionState.KnownEcu;
            SetState(nextState);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "API resolve call failed");
            ErrorMessage = $"API call failed: {ex.Message}";
            SetState(EcuDetectionState.Error);
        }
    }

    /// <summary>The detection's outcome event for the state it ends in, or nothing while it's
    /// still running.</summary>
    private Task RecordDetectionOutcomeForStateAsync() => State switch
    {
        EcuDetectionState.KnownEcu => RecordDetectionOutcomeAsync(
            "ecu_detected", "known", DetectedEcu?.EcuModelName,
            DetectedEcuLicenceKey, Resolution?.Ecu?.CurrentBinFileId),
        EcuDetectionState.NewUnit => RecordDetectionOutcomeAsync(
            "ecu_detected", "new_unit", DetectedEcu?.EcuModelName, null, null),
        EcuDetectionState.UnknownEcu => RecordDetectionOutcomeAsync(
            "ecu_detected",
            ChipErased ? "erased_chip" : "unknown_model",
            ChipErased ? null : UnknownModelNumber,
            null, null),
        EcuDetectionState.Error => RecordDetectionOutcomeAsync(
            "ecu_detection_failed", "failed", ErrorMessage, null, null),
        _ => Task.CompletedTask,
    };

    /// <summary>The detected unit's licence key as a guid, or null for a new unit.</summary>
    private Guid? DetectedEcuLicenceKey =>
        DetectedEcu?.CustomerEcuId is { } key && key != Guid.Empty ? key : null;

    /// <summary>Calls <c>/ecu/resolve</c> again with the already-known part number and licence key —
    /// never touches the device — purely so a <see cref="SetNomination">nomination</see> change is
    /// reflected in the resolution. No-op until a successful detection (no part number yet); a
    /// network/parse failure is logged and leaves the current detection unchanged.</summary>
    public async Task RefreshResolutionForNominationAsync(CancellationToken ct = default)
    {
        // Uses the stored detection values rather than the device. It only runs once a detection
        // has recorded a model number.
        if (string.IsNullOrEmpty(_lastPartNumber)) return;
        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            var response = await client.PostAsJsonAsync(
                "api/v1/ecu/resolve",
                new ResolveEcuRequest(_lastPartNumber, DetectedLicenceKeyHex, ProgrammerDeviceId: null, DeviceReadiness.Ready,
                    AlnovexKeyHex: _lastAlnovexKeyHex, TuneIdHex: _lastTuneIdHex, AuditBlockHex: _lastAuditBlockHex,
                    NominatedOwnerAccountId: _nomineeAccountId, NomineeIsInline: _nomineeIsInline), ct);
            if (!response.IsSuccessStatusCode) return;
            var data = await response.Content.ReadFromJsonAsync<ResolveEcuResponse>(ct);
            // A model the API does not know stays an unknown ECU: a nominee changes no model.
            if (data?.EcuModelId is null) return;
            Resolution = data;
            SetState(data.Ecu is null ? EcuDetectionState.NewUnit : EcuDetectionState.KnownEcu);
        }
        catch (OperationCanceledException) { /* operator cancelled — harmless, nothing changed */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nomination-change refresh failed; detected state unchanged");
        }
    }

    /// <summary>Re-resolve the ECU against the API for the given <paramref name="licenceKey"/>,
    /// e.g. after a flash, so consumers read the current state rather than the cached
    /// pre-flash resolution.</summary>
    public async Task RefreshResolutionAsync(Guid licenceKey, CancellationToken ct = default)
    {
        // Re-resolve whenever a detection has any part number — not gated on DetectedEcu
        // being non-null, since a refresh may follow a Reset().
        if (string.IsNullOrEmpty(_lastPartNumber)) return;
        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            var response = await client.PostAsJsonAsync(
                "api/v1/ecu/resolve",
                // The resolve is keyed by the licence key.
                new ResolveEcuRequest(_lastPartNumber, LicenceKeyCodec.ToChipHex(licenceKey),
                    ProgrammerDeviceId: null, DeviceReadiness.Ready,
                    AlnovexKeyHex: _lastAlnovexKeyHex, TuneIdHex: _lastTuneIdHex, AuditBlockHex: _lastAuditBlockHex,
                    NominatedOwnerAccountId: _nomineeAccountId, NomineeIsInline: _nomineeIsInline), ct);
            if (!response.IsSuccessStatusCode) return;
            var data = await response.Content.ReadFromJsonAsync<ResolveEcuResponse>(ct);
            if (data is null) return;
            Resolution = data;
            // Keep DetectedEcu's matched-customer identity in step with the fresh resolve,
            // rather than the Guid.Empty placeholder a new unit was stamped with.
            if (DetectedEcu is { } prior)
                DetectedEcu = prior with
                {
                    CustomerEcuId = data.Ecu?.LicenceKey ?? prior.CustomerEcuId,
                    MelvarioId = data.Ecu?.LicenceKey.ToString() ?? prior.MelvarioId,
                    HasOriginalBin = data.Ecu?.InstalledTune is not null,
                };
            SetState(data.Ecu is null ? EcuDetectionState.NewUnit : EcuDetectionState.KnownEcu);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Post-flash refresh failed; detected state unchanged");
        }
    }

    /// <summary>
    /// Confirms, on a <em>second</em> read over the already-detected bus, that the unit
    /// is the same one the operator detected. Compares the diagnostic identify's model
    /// number against the one detection recorded when both are available, otherwise the
    /// memory read's model number against the detected one
    /// (<see cref="PartNumberMismatch"/>), and also compares the licence key.
    /// </summary>
    /// <returns>
    /// <see cref="SecondDetectVerdict.Same"/> only when the read succeeds and both the
    /// model-number and licence-key checks hold;
    /// <see cref="SecondDetectVerdict.Changed"/> when either differs; and
    /// <see cref="SecondDetectVerdict.Unreadable"/> when no detection has been made, the
    /// second read fails, or it returns no usable model number.
    /// </returns>
    /// <remarks>
    /// The read goes through <see cref="IEcuInterface.ReadForDetectionAsync"/>; VPP is powered
    /// down afterwards whatever the outcome.
    /// </remarks>
    public Task<SecondDetectResult> ConfirmSameEcuAsync(CancellationToken ct = default)
        => ConfirmSameEcuAsync(progress: null, ct);

    /// <summary>
    /// <see cref="ConfirmSameEcuAsync(CancellationToken)"/> with the second read's
    /// percent reported through <paramref name="progress"/>.
    /// </summary>
    public async Task<SecondDetectResult> ConfirmSameEcuAsync(IProgress<int>? progress, CancellationToken ct = default)
    {
        // No detection has been made, so there is no baseline and the result is Unreadable.
        if (string.IsNullOrEmpty(_lastPartNumber)) return new SecondDetectResult(SecondDetectVerdict.Unreadable, null, null, null, null);

        // Each confirm begins on a freshly resynced bus: an earlier, abandoned read's traffic
        // can still sit in the adapter's buffers and desync the next exchange.
        // Best-effort: a transport without a resync gets the plain settle.
        try { await _ecu.ResetConnectionAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogDebug(ex, "Second detect: could not resync the bus before the identify"); }

        // The diagnostic identify first, on a quiet bus: its reported model is an
        // independent witness against the model the detection's identify recorded.
        // Silence on the diag bus yields no witness and the memory read decides.
        string? diagPart = null;
        EcuIdentInfo? diagIdent = null;
        try
        {
            diagIdent = await _ecu.GetEcuIdentAsync(ct);
            diagPart = diagIdent.PartNumber?.Trim();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // No answer is only the absence of a witness — the memory read still decides.
            _log.LogDebug(ex, "Second detect: the diagnostic identify did not answer; using the memory read");
        }
        EcuDetectionRead read;
        try
        {
            read = await _ecu.ReadForDetectionAsync(progress, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Second detect could not read the ECU");
            return new SecondDetectResult(SecondDetectVerdict.Unreadable, null, null, null, null);
        }
        finally
        {
            // VPP off after the read, pass or fail. Best-effort.
            try { await _ecu.PowerDownVppAsync(); }
            catch (Exception ex) { _log.LogDebug(ex, "VPP power-down after the second detect failed (non-fatal)"); }
        }

        // Uses the same blank/"?" rule as the baselines. An unusable read model gives Unreadable,
        // never Changed.
        if (!HasCleanPartNumber(read.ModelNumber))
            return new SecondDetectResult(SecondDetectVerdict.Unreadable, null, null, null, null);

        var markers = await KnownMarkersAsync(ct);
        // Prefer the diagnostic pair when both ends have one; otherwise the memory
        // read's model number decides.
        var modelMismatch = HasCleanPartNumber(diagPart) && HasCleanPartNumber(_lastIdentPartNumber)
            ? PartNumberMismatch(_lastIdentPartNumber!, diagPart!, markers)
            : PartNumberMismatch(_lastPartNumber!, read.ModelNumber, markers);
        if (HasCleanPartNumber(diagPart) && HasCleanPartNumber(_lastIdentPartNumber))
        {
            _log.LogDebug(
                "Second detect compared the DIAG model {Now} with {Then}",
                diagPart, _lastIdentPartNumber);
        }
        else
        {
            _log.LogDebug(
                "Second detect compared the block model {Now} with {Then} (no DIAG pair)",
                read.ModelNumber, _lastPartNumber);
        }

        // Both sides are trimmed, with blank mapped to null, and compared ignoring case. " 0A1B "
        // against "0a1b" is the same key, and null against null is unchanged. A key that is
        // present on only one side counts as changed.
        var keyChanged = !string.Equals(TrimHex(read.LicenceKeyHex), TrimHex(DetectedLicenceKeyHex),
            StringComparison.OrdinalIgnoreCase);

        // Both verdicts carry the read and the ident, so StartFromReadAsync can resolve straight
        // off this read.
        return modelMismatch || keyChanged
            ? new SecondDetectResult(SecondDetectVerdict.Changed, read.ModelNumber, read.LicenceKeyHex, read, diagIdent)
            : new SecondDetectResult(SecondDetectVerdict.Same, read.ModelNumber, read.LicenceKeyHex, read, diagIdent);
    }

    /// <summary>
    /// The marker set used to canonicalise model numbers: the first non-empty detection
    /// marker set among the catalogue's protocol profiles. Falls back to
    /// <c>ModelScanOptions.Default</c> when there is no catalogue, no profile carries
    /// markers, or the lookup fails.
    /// </summary>
    private async Task<IReadOnlyList<string>> KnownMarkersAsync(CancellationToken ct)
    {
        try
        {
            if (_protocolCatalogue is not null)
            {
                var profiles = await _protocolCatalogue.AllProfilesAsync(ct);
                foreach (var p in profiles)
                {
                    var markers = p.Detection?.Markers;
                    // The first profile with markers wins, so the order the catalogue returns
                    // profiles in decides which set is used.
                    if (markers is { Length: > 0 }) return markers;
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failed catalogue lookup is not fatal — the defaults are used instead.
            _log.LogDebug(ex, "Marker-set lookup failed; comparing with the defaults");
        }
        return ModelScanOptions.Default.Markers;
    }

    /// <summary>
    /// Lightweight identity re-check before an operation. Re-reads the ECU's model number
    /// through the diagnostic identify (falling back to the read protocols when it is silent
    /// or unusable) and compares it against the model detection recorded.
    /// </summary>
    public async Task<EcuIdentityCheck> VerifyWorkingEcuAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_lastPartNumber)) return new EcuIdentityCheck(EcuIdentityVerdict.NoWorkingEcu, null, null);

        // Same resync-first rule as ConfirmSameEcuAsync: residual traffic from an earlier
        // session would otherwise spoil the identify.
        try { await _ecu.ResetConnectionAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogDebug(ex, "R331 re-check could not resync the bus before the identify"); }

        EcuIdentInfo ident;
        try { ident = await _ecu.GetEcuIdentAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Some hardware leaves the diagnostic identify silent; the read protocols
            // can still re-confirm the model.
            _log.LogWarning(ex, "R331 re-check could not read ECU number; falling back to the read protocols");
            return await ReconfirmViaReadProtocolAsync(ct);
        }

        var actualPart = ident.PartNumber?.Trim();
        if (!HasCleanPartNumber(actualPart))
        {
            return await ReconfirmViaReadProtocolAsync(ct);
        }

        // Compared against the memory read's model number, not the identify part recorded at
        // detection.
        var baselinePart = _lastPartNumber;
        var markers = await KnownMarkersAsync(ct);
        return PartNumberMismatch(baselinePart!, actualPart!, markers)
            ? new EcuIdentityCheck(EcuIdentityVerdict.Mismatch, _lastPartNumber, actualPart)
            : new EcuIdentityCheck(EcuIdentityVerdict.Match, _lastPartNumber, actualPart);
    }

    /// <summary>
    /// Re-confirms the model number through the read protocols when the diagnostic
    /// identify gave nothing usable. Unavailable when the re-read fails, yields no usable
    /// model number, or there is no usable baseline to compare against.
    /// </summary>
    private async Task<EcuIdentityCheck> ReconfirmViaReadProtocolAsync(CancellationToken ct)
    {
        string? read;
        try { read = await _ecu.ReReadEcuModelNumberAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "B115 read-protocol re-confirm failed; identity is unconfirmed");
            return new EcuIdentityCheck(EcuIdentityVerdict.Unavailable, _lastPartNumber, null);
        }

        var readPart = read?.Trim();
        if (!HasCleanPartNumber(readPart))
        {
            _log.LogInformation("B115 read-protocol re-confirm returned no usable model number; identity is unconfirmed");
            return new EcuIdentityCheck(EcuIdentityVerdict.Unavailable, _lastPartNumber, readPart);
        }

        _log.LogInformation("Diagnostic identify was silent; the read protocols re-confirmed the ECU as {Model}", readPart);
        var baselinePart = _lastPartNumber;
        // _lastPartNumber is known to be non-empty here but may still hold a "?", which makes it
        // unusable as a baseline.
        if (baselinePart is null || !HasCleanPartNumber(baselinePart))
        {
            // With no model to compare against, there is no unit-change evidence either
            // way, so the verdict stands as Unavailable rather than a match.
            return new EcuIdentityCheck(EcuIdentityVerdict.Unavailable, _lastPartNumber, readPart);
        }
        var markers = await KnownMarkersAsync(ct);
        return PartNumberMismatch(baselinePart, readPart, markers)
            ? new EcuIdentityCheck(EcuIdentityVerdict.Mismatch, baselinePart, readPart)
            : new EcuIdentityCheck(EcuIdentityVerdict.Match, baselinePart, readPart);
    }

    /// <summary>
    /// True when the live unit's part number disagrees with the baseline's. Both sides
    /// are canonicalised through the model-marker table before comparing, so the same
    /// model written differently is not taken for a different unit. A blank or unusable
    /// live part number never counts as a mismatch.
    /// </summary>
    internal static bool PartNumberMismatch(string blockPart, string? ydisPart, IReadOnlyList<string>? markers = null)
    {
        var actual = ydisPart?.Trim();
        // A blank or "?" live part gives no evidence of a different unit, so it is never reported
        // as a mismatch.
        if (!HasCleanPartNumber(actual)) return false;
        // Without a supplied marker set, the default markers are used.
        var markerList = markers ?? ModelScanOptions.Default.Markers;
        var actualModel = ModelMarkerScanner.CanonicaliseMarker(actual, markerList);
        var blockModel = ModelMarkerScanner.CanonicaliseMarker(blockPart?.Trim(), markerList);
        // Compared after canonicalising both sides, ignoring case.
        return !string.Equals(actualModel, blockModel, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasCleanPartNumber(string? part)
        => !string.IsNullOrEmpty(part) && !part.Contains('?');

    public void Reset()
    {
        DetectedEcu = null;
        Resolution = null;
        ErrorMessage = null;
        UnknownModelNumber = null;
        ReportedIdentity = null;
        DetectedLicenceKeyHex = null;
        ChipErased = false;
        DetectionProgress = 0;
        // The nomination fields are left as set: SetNomination and SetNomineeIsInline own them.
        _lastPartNumber = null;
        _lastTuneIdHex = null;
        _lastAuditBlockHex = null;
        _lastAlnovexKeyHex = null;
        Phase = EcuDetectionPhase.Starting;
        SetState(EcuDetectionState.Idle);
    }

    private void SetState(EcuDetectionState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetProgress(int pct)
    {
        DetectionProgress = pct;
        DetectionProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Phase changes raise DetectionProgressChanged. There is no separate phase event, so progress
    /// subscribers also see phase steps.
    /// </summary>
    private void SetPhase(EcuDetectionPhase phase)
    {
        Phase = phase;
        DetectionProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Trim an optional hex string, mapping null/blank to null so callers can compare candidates directly.</summary>
    internal static string? TrimHex(string? hex)
        => string.IsNullOrWhiteSpace(hex) ? null : hex.Trim();

}
