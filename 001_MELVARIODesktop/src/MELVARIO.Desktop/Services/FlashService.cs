/*
 * Carries out ECU writes, verifies and read-back submissions, pairing each programmer step with
 * its server call. A write runs in a fixed order: device authorisation, model read, pre-write
 * check, commit, a credit charge for new or cross-group flashes, image download and preparation, a
 * voltage gate just before the erase, the write, a verify with at most one operator-approved
 * rewrite, then a retried confirmation. Each device operation is bracketed by a FlashGateScope
 * holding the shared flash state, display label and correlation id. Failures after the commit are
 * recorded as flash events, return the credit when nothing was erased, or send a read-back for
 * review.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Domain.Interfaces;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Dtos.Submission;
using MELVARIO.Shared.Enums;
using static MELVARIO.Desktop.Services.Ui.FlashPhase;

namespace MELVARIO.Desktop.Services;

public sealed partial class FlashService : IFlashService
{
    /// <summary>
    /// The programmer link: every read, write, verify and connection reset goes through it, and its
    /// cached detection read is reused by the submit methods.
    /// </summary>
    private readonly IEcuInterface _ecu;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Takes both plain flash log entries and typed flash events; every call is wrapped so a
    /// logging failure never changes a flash result.
    /// </summary>
    private readonly IFlashLogService _flashLog;
    /// <summary>
    /// Shared flash state, held through FlashGateScope from the start to the end of each device
    /// operation.
    /// </summary>
    private readonly IEcuFlashStateService _flashState;
    private readonly ILogger<FlashService> _log;
    // Pre-erase gate: refuses an erase while the supply voltage is outside the configured window.
    private readonly VoltageGateOptions _voltageGate;

    // Optional, so the service stays constructible without a display.
    private readonly Programmer.IProgrammerDisplay _display;

    // Device entitlement is checked against the server before anything writes to the ECU.
    private readonly IDeviceService _devices;
    /// <summary>
    /// Optional; gives the connection id used to spot a remade or lost programmer session, and the
    /// last polled voltage reading used when a live read fails.
    /// </summary>
    private readonly Programmer.IProgrammerStatusService _programmer;

    /// <summary>
    /// Confirmation steps after a write are posted up to this many times before the failure is
    /// handed back as a pending confirm.
    /// </summary>
    private const int ConfirmAttempts = 3;

    /// <summary>
    /// Each confirmation attempt gets its own timeout, independent of the caller's cancellation
    /// token; internal and settable from within the assembly.
    /// </summary>
    internal TimeSpan ConfirmAttemptTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wait before the next confirmation attempt, in seconds equal to the attempt just made: with
    /// three attempts the waits are 1 s then 2 s, none after the last.
    /// </summary>
    internal Func<int, TimeSpan> ConfirmRetryDelay { get; set; } = attempt => TimeSpan.FromSeconds(attempt);

    public FlashService(IEcuInterface ecu, IHttpClientFactory httpFactory, IFlashLogService flashLog, IEcuFlashStateService flashState, ILogger<FlashService> log, VoltageGateOptions? voltageGate = null, Programmer.IProgrammerDisplay? display = null, IDeviceService? devices = null, Programmer.IProgrammerStatusService? programmerStatus = null)
    {
        _ecu = ecu;
        _httpFactory = httpFactory;
        _flashLog = flashLog;
        _flashState = flashState;
        _log = log;
        // A missing voltage configuration falls back to default options, so _voltageGate is never
        // null; whether the gate is active then depends on those defaults.
        _voltageGate = voltageGate ?? new VoltageGateOptions();
        // The display, device service and status service may stay null; every use below checks for
        // null first.
        _display = display;
        _devices = devices;
        _programmer = programmerStatus;
    }

    /// <summary>
    /// Confirms the device is still registered to this account and not administratively disabled,
    /// by asking the server directly before anything is written.
    /// </summary>
    private async Task ConfirmDeviceStillAuthorisedAsync(CancellationToken ct)
    {
        // Without a device service the authorisation check is skipped and the operation continues.
        if (_devices is null) return;

        // Reconciles with the server first, so the readiness and ownership read below reflect the
        // latest server answer.
        await _devices.ReconcileNowAsync(ct);

        // A disabled device is reported as such even if its ownership has also changed.
        if (_devices.CurrentReadiness is MELVARIO.Shared.Enums.DeviceReadiness.Disabled)
            throw new FlashServiceException(
                "This programmer has been disabled by Talbetro, so the operation cannot proceed. " +
                "Nothing was written. See the Device panel, and contact Talbetro if this is unexpected.");

        if (_devices.IsForeignOwned)
            throw new FlashServiceException(
                "This programmer is no longer registered to this account, so the operation cannot proceed. " +
                "Nothing was written. See the Device panel to request a transfer.");
    }

    /// <summary>
    /// Reads the supply voltage just before the erase and refuses if it is outside the configured
    /// window. When the live read fails, a recent polled reading is used instead; when neither is
    /// available, the erase proceeds.
    /// </summary>
    private async Task EnsureVoltageInRangeBeforeEraseAsync(CancellationToken ct)
    {
        // A disabled gate skips both the live read and the polled fallback.
        if (!_voltageGate.IsEnabled) return;

        int mv;
        try
        {
            mv = await _ecu.GetVoltageMillivoltsAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation aborts; a cancellation not tied to ct, such as an
            // internal timeout, falls to the handler below like any other failed read.
            throw;
        }
        catch (Exception ex)
        {
            // The failed live read is replaced by a recent reading from the detection poll, if one
            // arrives in time.
            var recent = await RecentPolledMillivoltsAsync(ct);
            if (recent is null)
            {
                // With no reading of any kind the erase is allowed, so a failing voltage read
                // alone never blocks a write.
                _log.LogWarning(ex, "Voltage gate: no live reading and no recent polled reading, proceeding");
                return;
            }

            (mv, var age) = recent.Value;
            _log.LogInformation(
                "Voltage gate: live read failed ({Reason}); using the polled reading {Millivolts} mV taken {AgeMs} ms ago",
                ex.GetType().Name, mv, (int)age.TotalMilliseconds);
        }

        // Both bounds are inclusive. Example: with a window of 11000 to 15000 mV, a reading of
        // 11000 or 15000 passes and 10999 throws.
        if (mv < _voltageGate.MinMillivolts || mv > _voltageGate.MaxMillivolts)
            throw new VoltageOutOfRangeException(mv, _voltageGate.MinMillivolts, _voltageGate.MaxMillivolts);
    }

    /// <summary>
    /// Records one 'flash_retry_attempted' event for a verify read that was retried after a
    /// connection reset.
    /// </summary>
    private Task RecordVerifyRereadAsync(Exception fault, Guid licenceKey, Guid binFileId, Guid programmerDeviceId, FlashOperation op)
        => RecordFlashEventAsync("flash_retry_attempted", licenceKey, binFileId, programmerDeviceId, op, CancellationToken.None,
            outcome: "re-reading",
            reason: $"The verify read failed ({fault.Message}); the connection was reset and the ECU read once more.");

    /// <summary>
    /// Compares the programmer connection id now with the one taken when the write began. A null
    /// starting id means there was no status service, so nothing is checked; a null current id
    /// means the programmer is gone, any other change means the connection was remade. Both throw,
    /// so nothing is written or read again on a different session.
    /// </summary>
    private void EnsureSameProgrammerSession(Guid? sessionAtStart)
    {
        if (sessionAtStart is null) return;
        var current = _programmer?.ConnectionId;
        if (current == sessionAtStart) return;
        throw new ProgrammerSessionChangedException(current is null
            ? "The programmer was disconnected during this write, so it was not written again. Reconnect it and detect the ECU before trying anything else."
            : "The programmer connection was remade during this write, so it was not written again. Detect the ECU before trying anything else.");
    }

    /// <summary>
    /// A voltage reading the detection poll has already taken, if it is recent enough. Waits up
    /// to the configured budget for a fresh poll; null when there is no status service or nothing
    /// fresh enough arrives.
    /// </summary>
    private async Task<(int Millivolts, TimeSpan Age)?> RecentPolledMillivoltsAsync(CancellationToken ct)
    {
        // A zero or negative maximum age turns the polled fallback off, as does a missing status
        // service.
        if (_voltageGate.MaxPolledAgeMillis <= 0 || _programmer is null) return null;

        var maxAge = TimeSpan.FromMilliseconds(_voltageGate.MaxPolledAgeMillis);
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            var last = _programmer.LastVoltageReading;
            // A reading is accepted only when its age is at or below the configured maximum; an
            // older one keeps the loop waiting.
            if (last is { } reading && reading.Age <= maxAge)
                return reading;

            // Wait for an in-flight poll to refresh the reading, within the configured budget.
            if (waited.ElapsedMilliseconds >= _voltageGate.PolledWaitMillis) return null;
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// Used before every erase of a recorded write and before each rewrite, so a voltage refusal
    /// leaves an abort event before it propagates.
    /// </summary>
    private async Task EnsureVoltageInRangeAndRecordAsync(Guid licenceKey, Guid binFileId, Guid programmerDeviceId, FlashOperation op, CancellationToken ct)
    {
        try
        {
            await EnsureVoltageInRangeBeforeEraseAsync(ct);
        }
        catch (VoltageOutOfRangeException outOfRange)
        {
            // Below the minimum counts as low; any other refusal must have been above the maximum.
            var eventType = outOfRange.ActualMillivolts < outOfRange.MinMillivolts
                ? "flash_aborted_low_voltage"
                : "flash_aborted_high_voltage";
            // Direct writes record no flash events, so their refusal is only rethrown. The event
            // uses CancellationToken.None so it is written even if the caller is cancelling.
            if (op != FlashOperation.DirectWrite)
                await RecordFlashEventAsync(eventType, licenceKey, binFileId, programmerDeviceId, op, CancellationToken.None,
                    outcome: "aborted",
                    reason: outOfRange.Message,
                    voltageMillivolts: outOfRange.ActualMillivolts);
            // Rethrown unchanged; OutcomeEventFor maps this exception to no event, so the abort is
            // not recorded a second time.
            throw;
        }
    }

    /// <summary>
    /// Only FlashToStock has its own written event; every other operation, ReturnToStock included,
    /// records flash_written.
    /// </summary>
    private static string WrittenEventFor(FlashOperation op) => op switch
    {
        FlashOperation.FlashToStock => "flash_to_stock_written",
        _ => "flash_written"
    };

    /// <summary>
    /// Maps a flash exception to the event type that describes what actually happened.
    /// A voltage refusal has already been recorded, so it maps to nothing. A cancellation once
    /// the write began is a failure, not a clean abort.
    /// </summary>
    private static string? OutcomeEventFor(Exception ex, bool writeAttempted)
    {
        // Arms are tried in order. Example: a cancellation before the erase gives
        // flash_aborted_user; the same cancellation once writeAttempted is true gives
        // flash_failed.
        return ex switch
        {
            VoltageOutOfRangeException => null,
            EcuVerifyFailedException => "flash_verification_failed",
            OperationCanceledException => writeAttempted ? "flash_failed" : "flash_aborted_user",
            _ => "flash_failed"
        };
    }

    /// <summary>
    /// Records why a flash did not complete. Diagnostics are not recorded here.
    /// </summary>
    private async Task RecordFlashOutcomeAsync(
        Exception ex,
        bool writeAttempted,
        bool imageWritten,
        Guid licenceKey,
        Guid binFileId,
        Guid programmerDeviceId,
        FlashOperation op,
        bool startedOnErasedChip = false)
    {
        // Direct writes are never recorded as flash events.
        if (op == FlashOperation.DirectWrite) return;

        var eventType = OutcomeEventFor(ex, writeAttempted);
        if (eventType is null) return;

        // Only a cancellation before the erase is an abort; every other recorded outcome is a
        // failure.
        var abortedBeforeErase = eventType == "flash_aborted_user";
        // A cancellation picks one of three texts by how far the write got; any other exception
        // supplies its own message as the reason.
        var reason = ex is OperationCanceledException
            ? abortedBeforeErase
                ? "Cancelled by the operator before the erase — the ECU still holds its previous image."
                : imageWritten
                    ? "Cancelled by the operator after the image was written — the write itself completed."
                    : "Cancelled by the operator after the write began — the ECU may not hold a complete image."
            : ex.Message;

        // Appended when the programmer reported that the last write started on an erased chip, so
        // the reason also tells of the earlier incomplete write.
        if (startedOnErasedChip)
            reason += "  ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.";

        // CancellationToken.None keeps a cancelled flash from losing its outcome record.
        await RecordFlashEventAsync(
            eventType, licenceKey, binFileId, programmerDeviceId, op, CancellationToken.None,
            outcome: abortedBeforeErase ? "aborted" : "failed",
            reason: reason);
    }

    /// <summary>
    /// Brackets one device operation: the flash state is held for its duration, the device is
    /// labelled with the activity, and a correlation id is started for the operation.
    /// </summary>
    private FlashGateScope FlashGate(
        string operation,
        Guid? programmerDeviceId,
        Guid? licenceKey,
        Programmer.ProgrammerActivity activity)
    {
        // The gate, and with it the operation's correlation, begins before the log line that
        // reports OperationCorrelation.Current.
        var gate = new FlashGateScope(_flashState, operation, programmerDeviceId, licenceKey,
            _display, activity);
        _log.LogInformation("{Operation} started [correlation {CorrelationId}]",
            operation, OperationCorrelation.Current);
        return gate;
    }

    /// <summary>
    /// Scoped "Verifying..." label for a verify that runs inside an operation that already holds
    /// its own <see cref="FlashGateScope"/>.
    /// </summary>
    private IDisposable? ShowVerifying() => _display?.Show(Programmer.ProgrammerActivity.Verifying);

    /// <summary>
    /// Best-effort flash log entry. Never throws back into the flash itself.
    /// </summary>
    private async Task RecordFlashLogAsync(
        Guid licenceKey,
        Guid binFileId,
        Guid programmerDeviceId,
        FlashOperation op,
        CancellationToken ct)
    {
        try
        {
            // Any failure, cancellation included, is caught below, so a cancelled token only loses
            // this entry.
            await _flashLog.RecordAsync(
                new FlashLogEntry(DateTimeOffset.UtcNow, op.ToString(), licenceKey, binFileId, programmerDeviceId),
                ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Flash log entry for {LicenceKey} not recorded", licenceKey);
        }
    }

    /// <summary>
    /// Writes one flash event with its own audit id. A failure writing the event is traced and
    /// never changes the flash result. The voltage is only set for voltage refusals.
    /// </summary>
    private async Task RecordFlashEventAsync(
        string eventType,
        Guid licenceKey,
        Guid binFileId,
        Guid programmerDeviceId,
        FlashOperation op,
        CancellationToken ct,
        string? outcome = null,
        string? reason = null,
        int? voltageMillivolts = null)
    {
        try
        {
            // Each event gets a new EntryId, so repeated events of the same type for the same ECU
            // stay separate entries.
            await _flashLog.RecordAsync(
                new FlashLogEntry(DateTimeOffset.UtcNow, op.ToString(), licenceKey, binFileId, programmerDeviceId,
                    EntryId: Guid.NewGuid(), Event: eventType, Outcome: outcome, Reason: reason,
                    VoltageMillivolts: voltageMillivolts),
                ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "{Event} for {LicenceKey} not recorded", eventType, licenceKey);
        }
    }

    /// <inheritdoc />
    public async Task<string?> SubmitAlnovexLicenceAsync(
        string alnovexKeyHex,
        string? reportedModelNumber,
        Guid? programmerDeviceId,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Labelled as a read: this method only reads the ECU and uploads the bytes.
        using var gate = FlashGate("SubmitAlnovexLicence", programmerDeviceId, null,
            Programmer.ProgrammerActivity.Reading);
        var http = _httpFactory.CreateClient("melvario-api");

        // Upload the exact bytes that were read at detection, when there are any.
        var cached = _ecu.TryGetLastDetectionBin();
        byte[] bin;
        if (cached is not null)
        {
            bin = cached;
            // Reusing the cached read jumps progress straight to 100.
            progress?.Report(100);
        }
        else
        {
            // Cancellation passes through untouched; any other read failure is logged and replaced
            // by a FlashServiceException with guidance for the operator.
            try { bin = await _ecu.ReadBinAsync(progress, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Alnovex submission read-back failed");
                throw new FlashServiceException(
                    "Could not read the ECU.\n\n" +
                    "Re-detect (or power-cycle the unit) and try again. The read-back bin is required to submit a Alnovex recognition.");
            }
        }

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(alnovexKeyHex), "alnovexKeyHex");
        if (programmerDeviceId.HasValue)
            form.Add(new StringContent(programmerDeviceId.Value.ToString()), "programmerDeviceId");
        if (!string.IsNullOrWhiteSpace(reportedModelNumber))
            form.Add(new StringContent(reportedModelNumber), "reportedEcuModelNumber");
        var binContent = new ByteArrayContent(bin);
        binContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // The uploaded file is named after the key hex taken from the caller.
        form.Add(binContent, "binFile", $"alnovex-{alnovexKeyHex}.bin");

        // 403 and 409 get their own messages; any other failure reports the numeric status. A
        // success body is not read.
        var resp = await http.PostAsync("api/v1/submission/alnovex-licence", form, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new FlashServiceException(
                "This account can't submit Alnovex recognitions: " +
                "it must be a dealer/admin, or a customer with an active software install.");
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw new FlashServiceException(
                "This unit is already queued with Talbetro: a submission for its " +
                "Alnovex/WRT key is awaiting review.\n\n" +
                "Re-detect once Talbetro has worked it.");
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                $"Alnovex submission failed ({(int)resp.StatusCode}).");

        // Returns guidance text on success; the ECU itself is not written here.
        return "Alnovex unit submitted to Talbetro. An admin will review it and either " +
               "recognise the unit (mapping it to a tune / licence group) or reject it.\n\n" +
               "Re-detect afterwards to see the outcome.";
    }

    /// <inheritdoc />
    public async Task<string?> SubmitDiagnosticAsync(
        Guid? licenceKey,
        string? reportedModelNumber,
        Guid? programmerDeviceId,
        string? userNotes,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        byte[]? preReadBin = null)
    {
        using var gate = FlashGate("SubmitDiagnostic", programmerDeviceId, null,
            Programmer.ProgrammerActivity.Reading);
        var http = _httpFactory.CreateClient("melvario-api");

        // Use the bin passed in or the last detection read, otherwise read it now.
        var cached = preReadBin ?? _ecu.TryGetLastDetectionBin();
        byte[] bin;
        if (cached is not null)
        {
            bin = cached;
            progress?.Report(100);
        }
        else
        {
            try { bin = await _ecu.ReadBinAsync(progress, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Diagnostic submission read-back failed");
                throw new FlashServiceException(
                    "Could not read the ECU.\n\n" +
                    "Re-detect (or power-cycle the unit) and try again. The read-back is required to submit for diagnostic analysis.");
            }
        }

        using var form = new MultipartFormDataContent();
        if (licenceKey.HasValue)
            form.Add(new StringContent(licenceKey.Value.ToString()), "licenceKey");
        if (programmerDeviceId.HasValue)
            form.Add(new StringContent(programmerDeviceId.Value.ToString()), "programmerDeviceId");
        if (!string.IsNullOrWhiteSpace(reportedModelNumber))
            form.Add(new StringContent(reportedModelNumber), "reportedEcuModelNumber");
        if (!string.IsNullOrWhiteSpace(userNotes))
            form.Add(new StringContent(userNotes), "userNotes");
        var binContent = new ByteArrayContent(bin);
        binContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // A licensed submission is named by its key in 32-hex-digit form (format N); an unlicensed
        // one uses a fixed name.
        form.Add(binContent, "binFile", licenceKey.HasValue
            ? $"diagnostic-{licenceKey.Value:N}.bin"
            : "diagnostic-unlicensed.bin");

        var resp = await http.PostAsync("api/v1/submission/diagnostic-analysis", form, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new FlashServiceException(
                "This account can't submit for diagnostic analysis: it must be a dealer/admin, " +
                "or a customer with an active software install.");
        // Failures other than 403 go through ApiErrorReader with a fallback text that carries the
        // status code.
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                await ApiErrorReader.MessageAsync(resp,
                    $"Diagnostic submission failed ({(int)resp.StatusCode})."));

        return "ECU read and submitted to Talbetro for diagnostic analysis. An admin will review it.";
    }

    /// <inheritdoc />
    public async Task<string?> SubmitUnknownEcuModelAsync(
        string reportedModelNumber,
        Guid? suggestedEngineId,
        Guid? suggestedEcuModelId,
        string? userNotes,
        ReportedEcuIdentity? reportedIdentity,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // The device id comes from the device service, not from a parameter, and is null when that
        // service is absent.
        using var gate = FlashGate("SubmitUnknownEcuModel", _devices?.ProgrammerDeviceId, null,
            Programmer.ProgrammerActivity.Reading);
        var http = _httpFactory.CreateClient("melvario-api");

        var cached = _ecu.TryGetLastDetectionBin();
        byte[] bin;
        if (cached is not null)
        {
            bin = cached;
            progress?.Report(100);
        }
        else
        {
            try { bin = await _ecu.ReadBinAsync(progress, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Unknown-ECU submission read-back failed");
                throw new FlashServiceException(
                    "Could not read the ECU.\n\n" +
                    "Re-detect (or power-cycle the unit) and try again. The read-back is required to submit an unknown ECU.");
            }
        }

        using var form = new MultipartFormDataContent();
        // Mandatory: the operator stated the number printed on the unrecognised ECU.
        form.Add(new StringContent(reportedModelNumber), "reportedEcuModelNumber");
        if (suggestedEngineId.HasValue)
            form.Add(new StringContent(suggestedEngineId.Value.ToString()), "suggestedEngineId");
        if (suggestedEcuModelId.HasValue)
            form.Add(new StringContent(suggestedEcuModelId.Value.ToString()), "suggestedEcuModelId");
        if (!string.IsNullOrWhiteSpace(userNotes))
            form.Add(new StringContent(userNotes), "userNotes");
        // Each identity field is sent only when present; the null-conditional keeps a null
        // reportedIdentity from throwing.
        if (!string.IsNullOrWhiteSpace(reportedIdentity?.Serial))
            form.Add(new StringContent(reportedIdentity.Serial), "reportedSerial");
        if (!string.IsNullOrWhiteSpace(reportedIdentity?.SccHex))
            form.Add(new StringContent(reportedIdentity.SccHex), "reportedScc");
        if (!string.IsNullOrWhiteSpace(reportedIdentity?.DiscernmentHex))
            form.Add(new StringContent(reportedIdentity.DiscernmentHex), "reportedDiscernment");
        var binContent = new ByteArrayContent(bin);
        binContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(binContent, "binFile", "unknown-ecu.bin");

        var resp = await http.PostAsync("api/v1/submission/unknown-ecu-model", form, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new FlashServiceException(
                "This account can't submit an unknown ECU: it must be a dealer/admin, " +
                "or a customer with an active software install.");
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw new FlashServiceException(
                "A matching submission already exists for this ECU.");
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                await ApiErrorReader.MessageAsync(resp,
                    $"Unknown-ECU submission failed ({(int)resp.StatusCode})."));

        return "ECU read and submitted to Talbetro. An admin will identify the model and add it to " +
               "the catalogue.\n\nRe-detect afterwards once it's recognised.";
    }

    /// <inheritdoc />
    public async Task<LostRecordSubmitResult> SubmitLostRecordAsync(
        Guid? programmerDeviceId,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        int? melvarioBaseId = null,
        bool unverifiableKey = false)
    {
        using var gate = FlashGate("SubmitLostRecord", programmerDeviceId, null,
            Programmer.ProgrammerActivity.Reading);
        var http = _httpFactory.CreateClient("melvario-api");

        var cached = _ecu.TryGetLastDetectionBin();
        byte[] bin;
        if (cached is not null)
        {
            bin = cached;
            progress?.Report(100);
        }
        else
        {
            try { bin = await _ecu.ReadBinAsync(progress, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Lost-record submission read-back failed");
                throw new FlashServiceException(
                    "Could not read the ECU.\n\n" +
                    "Re-detect (or power-cycle the unit) and try again. The read-back is required to rebuild the record.");
            }
        }

        // A base id selects a region layout sized to this bin; without one the BinManipulator
        // calls get a null layout.
        var layout = melvarioBaseId is { } melvarioBase
            ? Shared.Ecu.BinRegionMap.FromMelvarioBaseId(melvarioBase, bin.Length)
            : null;
        var licenceKeyHex = BinManipulator.GetLicenceKeyHex(bin, layout);
        var auditBlockHex = BinManipulator.GetAuditBlockHex(bin, layout);
        // The key is always required; the audit block may be missing only when the caller marked
        // the key as unverifiable.
        if (string.IsNullOrEmpty(licenceKeyHex) || (!unverifiableKey && string.IsNullOrEmpty(auditBlockHex)))
            throw new FlashServiceException(
                "This ECU does not carry a readable licence key and audit block, " +
                "so its record can't be rebuilt automatically.\n\n" +
                "Contact Talbetro.");

        // The chip hex must decode to the Guid licence key, which fills the licenceKey field and
        // names the uploaded file.
        if (!Shared.Ecu.LicenceKeyCodec.TryFromChipHex(licenceKeyHex, out var parsedOwner))
            throw new FlashServiceException(
                "This ECU's licence key could not be read back cleanly, so its record " +
                "can't be rebuilt automatically.\n\nContact Talbetro.");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(parsedOwner.ToString()), "licenceKey");
        form.Add(new StringContent(licenceKeyHex), "licenceKeyHex");
        // An unverifiable key may carry no audit block; the field is then omitted.
        if (!string.IsNullOrEmpty(auditBlockHex))
            form.Add(new StringContent(auditBlockHex), "auditBlockHex");
        if (programmerDeviceId.HasValue)
            form.Add(new StringContent(programmerDeviceId.Value.ToString()), "programmerDeviceId");
        var binContent = new ByteArrayContent(bin);
        binContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(binContent, "binFile", $"lost-record-{parsedOwner:N}.bin");

        var resp = await http.PostAsync("api/v1/submission/unrecognised-licence", form, ct);
        // Checked before 403 and not treated as an error: an ECU already under review returns a
        // result with AlreadyPending true instead of throwing.
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            return new LostRecordSubmitResult(
                unverifiableKey
                    ? "This ECU is already with Talbetro for review. Nothing further is needed. Re-detect once Talbetro has acted."
                    : "Lost Record: This ECU's licence is intact but its record is missing. The ECU file has already been submitted to Talbetro for review. " +
                      "Contact Talbetro for further updates.",
                AlreadyPending: true);
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new FlashServiceException(
                "This account can't submit a lost-record recovery: it must be a dealer/admin, " +
                "or a customer with an active software install.");
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                await ApiErrorReader.MessageAsync(resp,
                    $"Lost-record recovery failed ({(int)resp.StatusCode})."));

        return new LostRecordSubmitResult(
            unverifiableKey
                ? "This ECU's licence key could not be authenticated. Its read-back has been sent to Talbetro for review. Nothing further can be done until Talbetro acts."
                : "Lost Record: This ECU's licence is intact but its record is missing. The ECU file has been successfully submitted to Talbetro for review." +
                  " Contact Talbetro for further updates.",
            AlreadyPending: false);
    }

    /// <inheritdoc />
    public async Task<FreeReadCloseResponse?> SettleFreeReadAsync(
        Guid submissionId, string auditBlockHex, CancellationToken ct = default)
    {
        var http = _httpFactory.CreateClient("melvario-api");
        try
        {
            // Only FlashServiceException, which PostJsonAsync throws for a refused status, becomes
            // null; transport errors and cancellation still propagate to the caller.
            return await PostJsonAsync<FreeReadCloseRequest, FreeReadCloseResponse>(
                http, $"api/v1/submission/{submissionId}/free-read-close",
                new FreeReadCloseRequest(auditBlockHex), ct);
        }
        catch (FlashServiceException ex)
        {
            // Deliberately non-fatal: a refused settlement is logged and reported as null.
            _log.LogWarning(ex,
                "Free-read settlement of submission {SubmissionId} was not accepted",
                submissionId);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<string?> CheckWriteBlockedAsync(
        PreWriteCheckRequest request, CancellationToken ct = default)
    {
        try
        {
            // The with expression sets ChecksumRuleVersion to 1 on a copy, leaving the caller's
            // request record as it was.
            var resp = await PostJsonAsync<PreWriteCheckRequest, PreWriteCheckResponse>(
                _httpFactory.CreateClient("melvario-api"), "api/v1/flash/pre-write",
                request with { ChecksumRuleVersion = 1 },
                ct);
            // Null means the write may proceed. A refusal without a BlockReason, or a null body,
            // gives "Pre-write check failed."
            return resp is { CanProceed: true } ? null : resp?.BlockReason ?? "Pre-write check failed.";
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pre-flight write check failed");
            return "Could not check this write with Talbetro: " + ex.Message;
        }
    }

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive matching) match what the HttpClient JSON
    /// helpers use, for the confirm bodies that arrive as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWeb = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Writes a caller-supplied image after only a device check and a direct-write commit: no
    /// pre-write check, credit, audit block, flash events or confirmation. Progress goes 0, 10,
    /// writing 25 to 85, verifying 85 to 100.
    /// </summary>
    public async Task DirectWriteLocalAsync(
        byte[] bin,
        Guid ecuModelId,
        Guid? programmerDeviceId,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        using var gate = FlashGate("DirectWriteLocal", programmerDeviceId, null,
            Programmer.ProgrammerActivity.Writing);
        var http = _httpFactory.CreateClient("melvario-api");
        progress?.Report(0);
        progress?.ReportPhase("Checking write authorisation...");

        await ConfirmDeviceStillAuthorisedAsync(ct);

        var commit = await PostJsonAsync<DirectWriteCommitRequest, DirectWriteCommitResponse>(
            http, "api/v1/flash/direct-write-commit",
            new DirectWriteCommitRequest(programmerDeviceId, null, ecuModelId), ct);
        // A null or unsuccessful commit throws before the voltage gate, so the ECU is untouched.
        if (commit is null || !commit.Success)
            throw new FlashServiceException(commit?.Message ?? "Direct write was rejected by the server.");
        progress?.Report(10);

        await EnsureVoltageInRangeBeforeEraseAsync(ct);

        progress?.ReportPhase("Writing ECU...");
        // Taken just before the write, so a verify reread refuses to run on a different programmer
        // connection.
        Guid? sessionAtStart = _programmer?.ConnectionId;
        await _ecu.WriteBinAsync(bin, FlashProgress.BeginWrite(progress, 25, 85), ct);

        // The verify reads on a fresh connection rather than the one the write used.
        await _ecu.ResetConnectionAsync(ct);
        progress?.ReportPhase("Verifying ECU read-back...");
        using (ShowVerifying())
            await VerifyReadWithOneRetryAsync(async () =>
            {
                await _ecu.VerifyBinAsync(bin, progress: FlashProgress.ForPhase(progress, 85, 100), ct: ct);
                return true;
            }, sessionAtStart, _ => Task.CompletedTask, ct);
        progress?.Report(100);
    }

    /// <inheritdoc />
    public async Task<WriteEcuResponse> WriteAsync(
        WriteEcuRequest request,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Func<string, Task<bool>>? confirmRewrite = null)
    {
        // The operation steers the whole path: DirectWrite keeps the downloaded image apart from
        // an optional checksum fix, other operations stamp a licence into it, and NewFlash and
        // CrossFlash also charge a credit.
        var op = request.Operation;
        using var gate = FlashGate(op.ToString(), request.ProgrammerDeviceId, request.LicenceKey,
            Programmer.ProgrammerActivity.Writing);
        // Connection handle for the duration of this write. Null = remade / gone.
        Guid? sessionAtStart = _programmer?.ConnectionId;
        var http = _httpFactory.CreateClient("melvario-api");

        // Runs before any server step, so a disabled or transferred programmer stops the write
        // before the commit.
        await ConfirmDeviceStillAuthorisedAsync(ct);

        string? detectedModel;
        // The model number is read from the attached chip and sent to both the pre-write check and
        // the commit, so the server judges the ECU actually present.
        using (ShowVerifying())
            detectedModel = await _ecu.GetEcuModelNumberAsync(ct);
        if (detectedModel is null)
            throw new FlashServiceException("Could not read ECU model number. Ensure the ECU is connected and retry.");

        progress?.ReportPhase("Checking write authorisation...");
        // Guid.Empty as the licence key is sent as no existing key; ModelNumberWasRead is true
        // because a null model number has already thrown.
        var preResp = await PostJsonAsync<PreWriteCheckRequest, PreWriteCheckResponse>(
            http, "api/v1/flash/pre-write",
            new PreWriteCheckRequest(request.BinFileId, request.ProgrammerDeviceId, op,
                ExistingLicenceKey: request.LicenceKey == Guid.Empty ? null : request.LicenceKey,
                NominatedOwnerAccountId: request.NominatedOwnerAccountId,
                DetectedModelNumber: detectedModel,
                AlnovexKeyHex: request.AlnovexKeyHex,
                ModelNumberWasRead: true,
                NomineeIsInline: request.InlineCustomerToken is not null,
                ChecksumRuleVersion: 1), ct);
        // A refused or empty pre-write answer throws before the commit, so nothing is committed or
        // charged.
        if (preResp is null || !preResp.CanProceed)
            throw new FlashServiceException(preResp?.BlockReason ?? "Pre-write check failed.");

        progress?.ReportPhase("Committing with Talbetro...");
        var commitResult = await PostJsonAsync<CommitWriteRequest, WriteEcuResponse>(
            http, "api/v1/flash/commit",
            new CommitWriteRequest(request.LicenceKey, request.BinFileId, request.ProgrammerDeviceId, op,
                request.NominatedOwnerAccountId,
                InlineCustomerToken: request.InlineCustomerToken,
                DetectedModelNumber: detectedModel,
                AlnovexKeyHex: request.AlnovexKeyHex,
                Acknowledgements: request.Acknowledgements,
                ModelNumberWasRead: true,
                ChecksumRuleVersion: 1), ct);
        // From here on the commit's licence key, not request.LicenceKey, keys every download,
        // event and confirmation.
        if (commitResult is null || !commitResult.Success)
            throw new FlashServiceException(commitResult?.Message ?? "Write commit failed.");
        var licenceKey = commitResult.LicenceKey;

        // A new or cross-group flash costs a credit: charged before anything touches the ECU.
        if (op is FlashOperation.NewFlash or FlashOperation.CrossFlash)
        {
            var charge = await ChargeNewFlashAsync(http, licenceKey, request, ct);
            // A charge that returns a credit id replaces the commit's; a null charge keeps the
            // commit's id, which is later used to return or report the credit.
            commitResult = commitResult with { ConsumedCreditId = charge?.ConsumedCreditId ?? commitResult.ConsumedCreditId };
        }

        // Recorded before the try; RecordFlashEventAsync swallows its own failures, so a cancelled
        // token only loses this event.
        await RecordFlashEventAsync("flash_started", licenceKey, request.BinFileId, request.ProgrammerDeviceId, op, ct,
            outcome: "started");

        // The two flags split failures three ways: before the erase (credit returned), during the
        // write (image may be incomplete) and after the write (only the verify or confirm failed).
        bool writeAttempted = false;
        bool imageWritten = false;
        try
        {
            progress?.ReportPhase("Downloading tune...");
            var bin = await DownloadBinAsync(http, request.BinFileId, licenceKey, ct);
            // In a direct write only the checksum may change, and only when the caller asked for a
            // correction and gave a checksum type.
            if (op == FlashOperation.DirectWrite)
            {
                // A direct write goes on verbatim; only a checksum the operator chose to correct changes.
                if (request.CorrectChecksum && request.ChecksumType is int checksumType)
                    Shared.Ecu.YamahaBinChecksum.Stamp(bin, checksumType);
            }
            else
            {
                // A missing audit block throws inside the try but before writeAttempted, so the
                // credit is returned.
                var audit = await PostJsonAsync<AuditBlockRequest, AuditBlockResponse>(
                    http, "api/v1/flash/audit-block",
                    new AuditBlockRequest(licenceKey, request.BinFileId, request.ProgrammerDeviceId), ct)
                    ?? throw new FlashServiceException("Talbetro did not issue an audit block for this write.");
                var layout = request.MelvarioBaseId is { } melvarioBase
                    ? Shared.Ecu.BinRegionMap.FromMelvarioBaseId(melvarioBase, bin.Length)
                    : null;
                // Called for its effect on bin: that same array is what is written and then
                // verified against the chip.
                BinManipulator.PrepareLicensedBin(bin, licenceKey, Convert.FromHexString(audit.AuditBlockHex),
                    request.ChecksumType, request.AlnovexKeyHex, layout);
            }
            progress?.Report(20);

            // Last chance to refuse before the ECU is erased.
            await EnsureVoltageInRangeAndRecordAsync(licenceKey, request.BinFileId, request.ProgrammerDeviceId, op, ct);
            // Set only after the voltage gate passes: a refusal leaves it false, so the handler
            // returns the credit rather than sending a read-back.
            writeAttempted = true;
            progress?.ReportPhase("Writing ECU...");
            await _ecu.WriteBinAsync(bin, FlashProgress.BeginWrite(progress, 25, 85), ct);
            imageWritten = true;
            // Recorded with the written-event name for this operation once the write call returns.
            await RecordFlashEventAsync(WrittenEventFor(op), licenceKey, request.BinFileId, request.ProgrammerDeviceId,
                op, ct, outcome: "written");

            // Trace: attempt 1 verifies; on a mismatch the operator is asked, and on yes the image
            // is written again and attempt 2 verifies. A match on either attempt breaks out.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await VerifyWrittenImageAsync(bin, licenceKey, request.BinFileId, request.ProgrammerDeviceId, op,
                        sessionAtStart, progress, 85, ct);
                    break;
                }
                catch (EcuVerifyFailedException ex) when (attempt == 1 && confirmRewrite is not null)
                {
                    // Declining rethrows the mismatch. On attempt 2 the filter no longer matches,
                    // so a second mismatch propagates to the handler below.
                    if (!await confirmRewrite(ex.Message)) throw;
                    await WriteAgainAfterMismatchAsync(bin, licenceKey, request.BinFileId, request.ProgrammerDeviceId, op,
                        sessionAtStart, progress, 85, ct);
                }
            }

            progress?.ReportPhase("Finalising...");
            // On exhausted retries this throws FlashConfirmFailedException, which the first catch
            // rethrows, so a verified image is not reported as a verify failure.
            await ConfirmFlashAsync(http, request, commitResult);
            // The flash log entry is written only after the confirmation succeeded.
            await RecordFlashLogAsync(licenceKey, request.BinFileId, request.ProgrammerDeviceId, op, CancellationToken.None);
            progress?.Report(100);
            return commitResult;
        }
        catch (FlashConfirmFailedException)
        {
            // Already recorded with the real cause.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning("{Operation} failed after commit (writeAttempted={Wrote}): {Msg}", op, writeAttempted, ex.Message);
            // Passes the erased-chip flag from the last write, so the outcome reason can add that
            // the chip was found erased.
            await RecordFlashOutcomeAsync(ex, writeAttempted, imageWritten, licenceKey, request.BinFileId, request.ProgrammerDeviceId, op,
                _ecu.LastWriteStartedOnErasedChip);
            // Nothing was erased: the credit is offered back and the original exception rethrown
            // without a read-back.
            if (!writeAttempted)
            {
                // Stopped before the erase: the credit goes back.
                await TryAbortWriteCreditAsync(http, op, commitResult);
                throw;
            }
            // Report back: the server sees "wrote, didn't verify" with the consumed credit.
            await ReadBackAndSubmitAsync(http, request, licenceKey, commitResult.ConsumedCreditId, imageWritten, progress);
            // A cancellation after the image was written surfaces as EcuVerifyFailedException
            // wrapping it, so callers treat it as an unverified image rather than a clean cancel.
            if (imageWritten && ex is OperationCanceledException)
                throw new EcuVerifyFailedException(ex);
            throw;
        }
    }

    /// <summary>
    /// Resets the connection and verifies the written image (progress from
    /// <paramref name="verifyFrom"/> to 100), reading once more after a read fault; a mismatch
    /// throws <see cref="EcuVerifyFailedException"/>.
    /// </summary>
    private async Task VerifyWrittenImageAsync(byte[] bin, Guid licenceKey, Guid binFileId, Guid programmerDeviceId,
        FlashOperation op, Guid? sessionAtStart, IProgress<int>? progress, int verifyFrom, CancellationToken ct)
    {
        // The verify reads on a reset connection rather than the write's.
        await _ecu.ResetConnectionAsync(ct);
        progress?.ReportPhase("Verifying ECU read-back...");
        using (ShowVerifying())
            await VerifyReadWithOneRetryAsync(async () =>
            {
                await _ecu.VerifyBinAsync(bin, progress: FlashProgress.ForPhase(progress, verifyFrom, 100), ct: ct);
                return true;
            }, sessionAtStart,
            fault => RecordVerifyRereadAsync(fault, licenceKey, binFileId, programmerDeviceId, op), ct);
    }

    /// <summary>
    /// The second write the operator asked for after a mismatch: the supply and the programmer
    /// session are checked again, then the image is written (progress 25 to
    /// <paramref name="verifyFrom"/>) and recorded.
    /// </summary>
    private async Task WriteAgainAfterMismatchAsync(byte[] bin, Guid licenceKey, Guid binFileId, Guid programmerDeviceId,
        FlashOperation op, Guid? sessionAtStart, IProgress<int>? progress, int verifyFrom, CancellationToken ct)
    {
        // Voltage and session are checked again because this is a second erase; either refusal
        // stops it before the retry event or the write.
        await EnsureVoltageInRangeAndRecordAsync(licenceKey, binFileId, programmerDeviceId, op, ct);
        EnsureSameProgrammerSession(sessionAtStart);
        await RecordFlashEventAsync("flash_retry_attempted", licenceKey, binFileId, programmerDeviceId, op, ct,
            outcome: "retrying",
            reason: "The read-back did not match on the first attempt; the operator chose to write it again.");
        progress?.ReportPhase("Writing ECU...");
        // Write progress runs from 25 to verifyFrom: 85 for WriteAsync, 90 for Return to Stock.
        await _ecu.WriteBinAsync(bin, FlashProgress.BeginWrite(progress, 25, verifyFrom), ct);
        await RecordFlashEventAsync(WrittenEventFor(op), licenceKey, binFileId, programmerDeviceId, op, ct,
            outcome: "written");
    }

    /// <summary>
    /// Runs a verify read; when the read itself fails (not a mismatch), the same programmer
    /// session is confirmed, the connection is reset and the read runs once more.
    /// </summary>
    private async Task<bool> VerifyReadWithOneRetryAsync(
        Func<Task<bool>> read, Guid? sessionAtStart, Func<Exception, Task> onReread, CancellationToken ct)
    {
        try
        {
            // read returns true on a passing verify; a mismatch throws rather than returning
            // false.
            return await read();
        }
        catch (Exception fault) when (fault is not (EcuVerifyFailedException or OperationCanceledException or ProgrammerSessionChangedException))
        {
            // Mismatch, cancellation and session change pass straight through; only other read
            // faults get the one reread, and a fault in the reread propagates.
            _log.LogWarning(fault, "Verify read failed; resetting the connection and reading once more");
            // The session is checked before resetting, so a reread never runs on a remade or lost
            // connection.
            EnsureSameProgrammerSession(sessionAtStart);
            await onReread(fault);
            await _ecu.ResetConnectionAsync(ct);
            return await read();
        }
    }

    public Task<WriteEcuResponse> FlashToStockAsync(
        Guid licenceKey,
        Guid stockBinFileId,
        Guid programmerDeviceId,
        int? checksumType,
        int? melvarioBaseId = null,
        string? alnovexKeyHex = null,
        IReadOnlyList<WriteAcknowledgement>? acknowledgements = null,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Func<string, Task<bool>>? confirmRewrite = null,
        Guid? nominatedOwnerAccountId = null)
    {
        // Builds the request positionally for FlashOperation.FlashToStock with no inline customer
        // token and hands it to WriteAsync, which supplies the gate, verify and confirmation.
        var req = new WriteEcuRequest(licenceKey, stockBinFileId, programmerDeviceId, nominatedOwnerAccountId,
            FlashOperation.FlashToStock, checksumType, null, null, alnovexKeyHex, acknowledgements, melvarioBaseId, false);
        return WriteAsync(req, progress, ct, confirmRewrite);
    }

    /// <summary>
    /// Return to Stock runs its own path: no credit charge, no audit block or licence stamping, an
    /// identity-region check on the stock file, and a confirmation of full verify then completion.
    /// </summary>
    public async Task<WriteEcuResponse> ReturnToStockAsync(
        Guid licenceKey,
        Guid stockBinFileId,
        Guid programmerDeviceId,
        IReadOnlyList<WriteAcknowledgement>? acknowledgements = null,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        Func<string, Task<bool>>? confirmRewrite = null,
        Guid? nominatedOwnerAccountId = null)
    {
        using var gate = FlashGate("ReturnToStock", programmerDeviceId, licenceKey,
            Programmer.ProgrammerActivity.Writing);
        // Connection handle for the duration of this write. Null = remade / gone.
        Guid? sessionAtStart = _programmer?.ConnectionId;
        var http = _httpFactory.CreateClient("melvario-api");

        await ConfirmDeviceStillAuthorisedAsync(ct);

        // Detect actual chip model, not the requested target
        string? detectedModel;
        using (ShowVerifying())
            detectedModel = await _ecu.GetEcuModelNumberAsync(ct);
        if (detectedModel is null)
            throw new FlashServiceException("Could not read ECU model number. Ensure the ECU is connected and retry.");

        progress?.ReportPhase("Checking write authorisation...");
        // The pre-check carries the chip's model number and the existing licence key; no Alnovex
        // key and no inline nominee are ever sent on this path.
        var preCheck = new PreWriteCheckRequest(
            BinFileId: stockBinFileId,
            ProgrammerDeviceId: programmerDeviceId,
            Operation: FlashOperation.ReturnToStock,
            ExistingLicenceKey: licenceKey,
            NominatedOwnerAccountId: nominatedOwnerAccountId,
            DetectedModelNumber: detectedModel,
            AlnovexKeyHex: null,
            ModelNumberWasRead: true,
            BeforeWaivers: false,
            NomineeIsInline: false,
            ChecksumRuleVersion: 1);

        var preResp = await PostJsonAsync<PreWriteCheckRequest, PreWriteCheckResponse>(
            http, "api/v1/flash/pre-write", preCheck, ct);
        if (preResp is null || !preResp.CanProceed)
            throw new FlashServiceException(preResp?.BlockReason ?? "Return-to-stock pre-check failed.");

        progress?.ReportPhase("Committing with Talbetro...");
        var commitReq = new CommitWriteRequest(
            LicenceKey: licenceKey,
            BinFileId: stockBinFileId,
            ProgrammerDeviceId: programmerDeviceId,
            Operation: FlashOperation.ReturnToStock,
            NominatedOwnerAccountId: nominatedOwnerAccountId,
            InlineCustomerToken: null,
            DetectedModelNumber: detectedModel,
            AlnovexKeyHex: null,
            Acknowledgements: acknowledgements,
            ModelNumberWasRead: true,
            ChecksumRuleVersion: 1);

        var commitResult = await PostJsonAsync<CommitWriteRequest, WriteEcuResponse>(
            http, "api/v1/flash/commit", commitReq, ct);
        // A refused commit throws before the rts_started event and before anything touches the
        // ECU.
        if (commitResult is null || !commitResult.Success)
            throw new FlashServiceException(commitResult?.Message ?? "RTS commit failed.");

        await RecordFlashEventAsync("rts_started", licenceKey, stockBinFileId, programmerDeviceId,
            FlashOperation.ReturnToStock, ct, outcome: "started");

        bool writeAttempted = false;
        bool imageWritten = false;
        try
        {
            progress?.ReportPhase("Downloading stock file...");
            // Refuse a stock file that still carries identity regions, without touching the ECU.
            // Runs before the voltage check so a refusal never erases.
            var bin = await DownloadBinAsync(http, stockBinFileId, licenceKey, ct);
            // Inspect lists the identity regions found in the stock file. Example: two regions X
            // and Y give "still carries a X and a Y", and nothing is erased.
            var rtsContaminatedBy = MELVARIO.Shared.Ecu.BinIdentityRegions.Inspect(bin);
            if (rtsContaminatedBy.Count > 0)
            {
                _log.LogError("RTS on {LicenceKey}: stock bin {BinFileId} carries {Regions} — refusing to write it",
                    licenceKey, stockBinFileId, string.Join(", ", rtsContaminatedBy));
                throw new FlashServiceException(
                    $"This model's stock file is not clean: it still carries a {string.Join(" and a ", rtsContaminatedBy)} " +
                    "from another ECU. Return to Stock has been stopped and the ECU is untouched.\n\n" +
                    "Please report this to Talbetro so the stock file can be replaced.");
            }

            // Last chance to refuse before the ECU is erased.
            await EnsureVoltageInRangeAndRecordAsync(licenceKey, stockBinFileId, programmerDeviceId, FlashOperation.ReturnToStock, ct);
            // Set only after the voltage gate passes, so an earlier refusal is rethrown without a
            // read-back.
            writeAttempted = true;
            progress?.ReportPhase("Writing ECU...");
            await _ecu.WriteBinAsync(bin, FlashProgress.BeginWrite(progress, 25, 90), ct);
            imageWritten = true;
            await RecordFlashEventAsync("flash_written", licenceKey, stockBinFileId, programmerDeviceId,
                FlashOperation.ReturnToStock, ct, outcome: "written");

            // Trace: attempt 1 verifies; a mismatch the operator agrees to rewrite moves to
            // attempt 2, which writes again at the top of the loop and verifies once more.
            int attempt = 1;
            string clientOutcome;
            while (true)
            {
                if (attempt > 1)
                {
                    await WriteAgainAfterMismatchAsync(bin, licenceKey, stockBinFileId, programmerDeviceId,
                        FlashOperation.ReturnToStock, sessionAtStart, progress, 90, ct);
                }

                try
                {
                    await VerifyWrittenImageAsync(bin, licenceKey, stockBinFileId, programmerDeviceId,
                        FlashOperation.ReturnToStock, sessionAtStart, progress, 90, ct);
                    clientOutcome = "match";
                    break;
                }
                catch (EcuVerifyFailedException ex)
                {
                    _log.LogWarning("RTS verify failed (attempt {Attempt}): {Msg}", attempt, ex.Message);
                    clientOutcome = "mismatch";

                    // The operator is asked only on the first mismatch and only when a callback
                    // exists.
                    if (attempt == 1 && confirmRewrite is not null && await confirmRewrite(ex.Message))
                    {
                        attempt++;
                        continue;
                    }

                    // A second mismatch or a declined rewrite ends the loop with "mismatch"
                    // instead of throwing, so the server still receives the outcome through the
                    // full verify.
                    break;
                }
            }

            progress?.ReportPhase("Finalising...");
            // Hashes the written image, sent as the read-back hash only after a passing verify; a
            // mismatch sends no hash.
            string? readBackSha256 = clientOutcome == "match" ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bin)).ToLowerInvariant() : null;
            var verifyReq = new FullVerifyRequest(
                licenceKey, detectedModel, clientOutcome, readBackSha256,
                ReadBack: null, ComparisonSource: null);
            // A new ConfirmId per run; the pending confirm keeps it, so a later RetryConfirmAsync
            // resends the same id.
            var rtsComplete = new RtsCompleteRequest(
                LicenceKey: licenceKey,
                StockBinFileId: stockBinFileId,
                NominatedOwnerAccountId: nominatedOwnerAccountId,
                ProgrammerDeviceId: programmerDeviceId,
                ConfirmId: Guid.NewGuid());

            // The caller receives the commit's response with the message and resulting status
            // replaced for a revoked licence.
            var result = commitResult with
            {
                Message = "Return to Stock complete. Licence key revoked.",
                ResultingStatus = EcuStatus.Unlicensed,
            };
            // A full verify answer other than match throws FlashServiceException, which the
            // generic handler below treats as a failed write and reports with a read-back.
            return await CompleteConfirmAsync(http, new PendingFlashConfirm(
                Result: result,
                PostVerify: null,
                FullVerify: verifyReq,
                RtsComplete: rtsComplete,
                BinFileId: stockBinFileId,
                ProgrammerDeviceId: programmerDeviceId), attempts: ConfirmAttempts, recordFailure: true, progress: progress);
        }
        catch (FlashConfirmFailedException)
        {
            // Already recorded with the real cause; must not be overwritten by the fallback below.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Return-to-stock failed after commit (writeAttempted={Wrote}): {Msg}", writeAttempted, ex.Message);
            // Only a cancellation before the image was written is recorded here; other failures
            // after the write are reported through the read-back submission.
            if (ex is OperationCanceledException && !imageWritten)
                await RecordFlashOutcomeAsync(ex, writeAttempted, imageWritten, licenceKey, stockBinFileId, programmerDeviceId, FlashOperation.ReturnToStock, false);
            // Before the erase there is no credit to return on this path, so the exception is
            // simply rethrown; after it a read-back is sent with no credit id.
            if (!writeAttempted) throw;
            // Report back: the server sees "wrote, didn't verify" and routes it to admin review.
            await ReadBackAndSubmitAsync(http,
                new WriteEcuRequest(licenceKey, stockBinFileId, programmerDeviceId, null, FlashOperation.ReturnToStock, null, null, null, null, null, null, false),
                licenceKey, consumedCreditId: null, writeCompleted: imageWritten, progress);
            if (imageWritten && ex is OperationCanceledException)
                throw new EcuVerifyFailedException(ex);
            throw;
        }
    }

    /// <summary>
    /// Reads the whole chip and lets the server compare it: the read-back is sent with
    /// "unable_to_verify" as the client outcome.
    /// </summary>
    public async Task<FullVerifyOutcome> VerifyFullAsync(Guid licenceKey, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        using var gate = FlashGate("VerifyFull", null, licenceKey, Programmer.ProgrammerActivity.Reading);

        var http = _httpFactory.CreateClient("melvario-api");

        // Reset the ECU connection before reading.
        await _ecu.ResetConnectionAsync(ct);

        string? detectedModel = await _ecu.GetEcuModelNumberAsync(ct);
        if (detectedModel is null)
            throw new FlashServiceException("Could not read the ECU model number. Ensure the ECU is connected and retry.");

        var localBin = await _ecu.ReadBinAsync(progress, ct);
        // Lowercase hex SHA-256 of the read, sent alongside the bytes themselves.
        var readBackSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(localBin)).ToLowerInvariant();

        // Passing localBin makes ConfirmVerifyAsync mark the comparison source as server.
        return await ConfirmVerifyAsync(http, licenceKey, detectedModel, readBackSha256, "unable_to_verify", ct, localBin);
    }

    /// <inheritdoc />
    public async Task<FullVerifyOutcome> VerifyFullAgainstStockAsync(
        Guid stockBinFileId, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // No licence key is involved: the read-back is compared with a stock file the caller
        // names.
        using var gate = FlashGate("VerifyFullAgainstStock", null, null, Programmer.ProgrammerActivity.Reading);
        var http = _httpFactory.CreateClient("melvario-api");

        await _ecu.ResetConnectionAsync(ct);

        string? detectedModel = await _ecu.GetEcuModelNumberAsync(ct);
        if (detectedModel is null)
            throw new FlashServiceException("Could not read the ECU model number. Ensure the ECU is connected and retry.");

        var localBin = await _ecu.ReadBinAsync(progress, ct);
        var readBackSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(localBin)).ToLowerInvariant();

        // "unable_to_verify" leaves the outcome to the server, which resolves the read-back
        // against its own stock file.
        var resp = await PostJsonAsync<FullVerifyRequest, FullVerifyResponse>(
            http, "api/v1/flash/full-verify",
            new FullVerifyRequest(null, detectedModel, "unable_to_verify", readBackSha256, localBin, "server"), ct);
        // A null response reports unable_to_verify, and the read bytes are returned either way.
        return new FullVerifyOutcome(resp?.Outcome ?? "unable_to_verify", resp?.Reason, localBin);
    }

    private static async Task<FullVerifyOutcome> ConfirmVerifyAsync(
        HttpClient http, Guid licenceKey, string detectedModel, string readBackSha256,
        string clientOutcome, CancellationToken ct, byte[]? readBack = null)
    {
        // ComparisonSource is "server" only when the read-back bytes go along with the request.
        var req = new FullVerifyRequest(licenceKey, detectedModel, clientOutcome, readBackSha256, readBack, readBack is null ? null : "server");
        var resp = await PostJsonAsync<FullVerifyRequest, FullVerifyResponse>(
            http, "api/v1/flash/full-verify", req, ct);
        return new FullVerifyOutcome(resp?.Outcome ?? "unable_to_verify", resp?.Reason, readBack);
    }

    /// <summary>
    /// Server spelling of each operation for the verification-failure report. Example: CrossFlash
    /// becomes "cross_group_flash"; DirectWrite and any unlisted value become "new_flash".
    /// </summary>
    internal static string CanonicalIntendedOperation(FlashOperation op) => op switch
    {
        FlashOperation.NewFlash => "new_flash",
        FlashOperation.Reflash => "reflash",
        FlashOperation.CrossFlash => "cross_group_flash",
        FlashOperation.FlashToStock => "fts",
        FlashOperation.ReturnToStock => "rts",
        FlashOperation.DirectWrite => "new_flash",
        _ => "new_flash"
    };

    /// <summary>
    /// Asks the server to return the credit a new or cross-group flash consumed, for a write
    /// that stopped before the erase. Best-effort: false when nothing was returned.
    /// </summary>
    private async Task<bool> TryAbortWriteCreditAsync(HttpClient http, FlashOperation operation, WriteEcuResponse commit)
    {
        // Only new and cross-group flashes carry a credit, and only a known credit id can be
        // returned.
        if (operation is not (FlashOperation.NewFlash or FlashOperation.CrossFlash)
            || commit.ConsumedCreditId is not { } creditId)
            return false;

        try
        {
            // CancellationToken.None lets the return go through even when the flash stopped
            // because the caller cancelled.
            var resp = await http.PostAsJsonAsync("api/v1/flash/cross-flash-abort",
                new CrossFlashAbortRequest(commit.LicenceKey, creditId), CancellationToken.None);
            // Returned is true only for a success status whose body says the credit came back.
            var returned = resp.IsSuccessStatusCode
                && ((await resp.Content.ReadFromJsonAsync<CrossFlashAbortResponse>())?.Returned ?? false);
            _log.LogInformation("{Operation} pre-erase abort: credit return {Outcome} ({Status})",
                operation, returned ? "succeeded" : "refused", resp.StatusCode);
            return returned;
        }
        catch (Exception ex)
        {
            // Any failure here is logged and reported as false, so a failed return never masks the
            // original exception.
            _log.LogWarning(ex, "Credit abort failed; consumed credit needs admin reconciliation");
            return false;
        }
    }

    private async Task ConfirmFlashAsync(HttpClient http, WriteEcuRequest req, WriteEcuResponse commitResult)
    {
        // The post-verify names the operation, device and nominee of the write; a new ConfirmId is
        // made on each call.
        var post = new PostVerifyRequest(
            LicenceKey: commitResult.LicenceKey,
            BinFileId: req.BinFileId,
            Operation: req.Operation,
            ProgrammerDeviceId: req.ProgrammerDeviceId,
            ProtocolUsedId: null,
            NominatedOwnerAccountId: req.NominatedOwnerAccountId,
            NomineeIsInline: req.InlineCustomerToken is not null,
            ConfirmId: Guid.NewGuid());
        await CompleteConfirmAsync(http,
            new PendingFlashConfirm(commitResult, post, FullVerify: null, RtsComplete: null, req.BinFileId, req.ProgrammerDeviceId),
            ConfirmAttempts, recordFailure: true);
    }

    public async Task<WriteEcuResponse> RetryConfirmAsync(PendingFlashConfirm pending)
    {
        var http = _httpFactory.CreateClient("melvario-api");
        // A manual retry makes one attempt and records no further failure event.
        return await CompleteConfirmAsync(http, pending, 1, recordFailure: false);
    }

    /// <summary>
    /// Sends the confirmation steps of a written flash: the post-verify for an ordinary write,
    /// otherwise the full verify (when still pending) followed by the Return to Stock completion.
    /// </summary>
    private async Task<WriteEcuResponse> CompleteConfirmAsync(
        HttpClient http,
        PendingFlashConfirm pending,
        int attempts,
        bool recordFailure,
        IProgress<int>? progress = null)
    {
        // An ordinary write only needs the post-verify; its body is not read.
        if (pending.PostVerify is { } postVerify)
        {
            var (_, postError) = await SendConfirmStepAsync(http, "api/v1/flash/post-verify", postVerify, attempts);
            if (postError is not null)
                throw await ConfirmFailedAsync(pending, postError, recordFailure);
            return pending.Result;
        }

        if (pending.FullVerify is { } fullVerify)
        {
            var (verifyBody, verifyError) = await SendConfirmStepAsync(http, "api/v1/flash/full-verify", fullVerify, attempts);
            if (verifyError is not null)
                throw await ConfirmFailedAsync(pending, verifyError, recordFailure);
            // The body is parsed with JsonWeb because SendConfirmStepAsync returns it as a string.
            var verified = JsonSerializer.Deserialize<FullVerifyResponse>(verifyBody!, JsonWeb);
            // A null body counts as a mismatch. A passing verify clears FullVerify from the
            // pending confirm, so a later retry only resends the completion.
            if ((verified?.Outcome ?? "mismatch") != "match")
                throw new FlashServiceException(verified?.Reason ?? "Return-to-stock verification failed. Do not start the engine.");
            // Verified: a retry only needs to resend the completion.
            pending = pending with { FullVerify = null };
        }

        // A pending confirm with neither step is a programming error and throws
        // InvalidOperationException.
        var rts = pending.RtsComplete
            ?? throw new InvalidOperationException("A pending confirm carries neither a post-verify nor a Return to Stock completion.");
        var (rtsBody, rtsError) = await SendConfirmStepAsync(http, "api/v1/flash/rts-complete", rts, attempts);
        if (rtsError is not null)
            throw await ConfirmFailedAsync(pending, rtsError, recordFailure);
        var completed = JsonSerializer.Deserialize<RtsCompleteResponse>(rtsBody!, JsonWeb);
        if (completed is null || !completed.Success)
            throw new FlashServiceException("RTS completion failed on server.");

        // The flash log entry for Return to Stock is written here, so a successful retry through
        // RetryConfirmAsync also logs it.
        await RecordFlashLogAsync(rts.LicenceKey, pending.BinFileId, pending.ProgrammerDeviceId,
            FlashOperation.ReturnToStock, CancellationToken.None);
        progress?.Report(100);
        return pending.Result;
    }

    /// <summary>
    /// Posts one confirmation step, retrying up to <paramref name="attempts"/> times with a
    /// per-attempt timeout. Returns the response body, or the last error.
    /// </summary>
    private async Task<(string? Body, Exception? Error)> SendConfirmStepAsync<T>(
        HttpClient http, string url, T request, int attempts)
    {
        // Holds the last error so the caller sees what failed on the final attempt.
        Exception? last = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // Each attempt has its own timeout token and ignores the caller's cancellation, so
                // a cancelled operation still confirms a written image.
                using var timeout = new CancellationTokenSource(ConfirmAttemptTimeout);
                using var resp = await http.PostAsJsonAsync(url, request, timeout.Token);
                if (resp.IsSuccessStatusCode)
                    return (await resp.Content.ReadAsStringAsync(timeout.Token), null);

                // A refused status becomes the error with the server's message where
                // ApiErrorReader finds one.
                last = new FlashServiceException(
                    await ApiErrorReader.MessageAsync(resp, $"The server answered {(int)resp.StatusCode}."));
                _log.LogWarning("{Url} attempt {N}/{Max} returned {Status}", url, attempt, attempts, resp.StatusCode);
            }
            catch (Exception ex)
            {
                last = ex;
                _log.LogWarning(ex, "{Url} attempt {N}/{Max} failed", url, attempt, attempts);
            }

            // The delay is not cancellable and is skipped after the last attempt.
            if (attempt < attempts)
                await Task.Delay(ConfirmRetryDelay(attempt));
        }

        return (null, last);
    }

    /// <summary>
    /// Wraps a confirmation failure in a <see cref="FlashConfirmFailedException"/> carrying the
    /// pending confirm, so it can be resent later; records a flash_confirm_failed event when asked.
    /// </summary>
    private async Task<FlashConfirmFailedException> ConfirmFailedAsync(PendingFlashConfirm pending, Exception error, bool record)
    {
        if (record)
        {
            // The licence key and operation come from the post-verify when there is one; otherwise
            // this was a Return to Stock completion.
            await RecordFlashEventAsync("flash_confirm_failed", pending.PostVerify?.LicenceKey ?? pending.RtsComplete!.LicenceKey, pending.BinFileId,
                pending.ProgrammerDeviceId, pending.PostVerify?.Operation ?? FlashOperation.ReturnToStock, CancellationToken.None,
                outcome: "unconfirmed", reason: error.Message);
        }

        // Returned, not thrown, so callers write "throw await" and the exception carries the
        // pending confirm for a later retry.
        return new FlashConfirmFailedException(pending, error);
    }

    private async Task<ChargeResponse?> ChargeNewFlashAsync(HttpClient http, Guid licenceKey, WriteEcuRequest req, CancellationToken ct)
    {
        var resp = await http.PostAsJsonAsync("api/v1/flash/charge",
            new ChargeRequest(licenceKey, req.BinFileId, req.ProgrammerDeviceId, req.NominatedOwnerAccountId), ct);
        // 402 means no credit; it throws before any flash event or write, and nothing was charged.
        if (resp.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            throw new FlashServiceException(
                "No available credit for this licence group. The ECU has not been touched: nothing was written and no credit was charged.");
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                await ApiErrorReader.MessageAsync(resp, $"The flash charge failed ({(int)resp.StatusCode})."));
        // A success with a JSON null body returns null, and the caller then keeps the commit's
        // credit id.
        return await resp.Content.ReadFromJsonAsync<ChargeResponse>(ct);
    }

    /// <summary>
    /// Verify-failure report: sends the post-write read-back to Talbetro for admin review. Reuses
    /// <paramref name="alreadyRead"/> when the verify already read the chip, and sends no
    /// read-back when the chip was never touched.
    /// </summary>
    private async Task ReadBackAndSubmitAsync(
        HttpClient http,
        WriteEcuRequest req,
        Guid licenceKey,
        Guid? consumedCreditId,
        bool writeCompleted,
        IProgress<int>? progress = null,
        byte[]? alreadyRead = null,
        bool chipUntouched = false)
    {
        // Three cases: an untouched chip sends no bytes, a read the verify already made is reused,
        // otherwise the chip is read again.
        byte[]? readBack = alreadyRead;
        if (chipUntouched)
        {
            _log.LogInformation("The chip is untouched (pre-erase); the report carries no read-back");
        }
        else if (readBack is not null)
        {
            _log.LogInformation("Reusing the {Bytes}-byte image the verify already read; the chip cannot have changed since", readBack.Length);
        }
        else
        {
        progress?.ReportPhase("Reading ECU...");
        // Progress<int> hands each value on through the synchronization context captured here.
        var pct = progress is null ? null : new Progress<int>(p => progress.Report(p));
        try
        {
            // A clean connection first: the verify that just failed ran on the write's connection.
            await _ecu.ResetConnectionAsync(CancellationToken.None);
            // The read uses CancellationToken.None, so the report still gets a bin after the
            // caller cancelled; a read failure only leaves the report without one.
            using (ShowVerifying())
                readBack = await _ecu.ReadBinAsync(pct, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ECU read-back failed; submitting the failure without a bin");
        }
        }

        // The key, intended file, intended operation, whether the write completed and the device
        // always go in the form.
        var form = new MultipartFormDataContent
        {
            { new StringContent(licenceKey.ToString()), "licenceKey" },
            { new StringContent(req.BinFileId.ToString()), "intendedBinFileId" },
            // The operation actually attempted.
            { new StringContent(CanonicalIntendedOperation(req.Operation)), "intendedOperation" },
            // Whether the write itself finished before the verify failed.
            { new StringContent(writeCompleted ? "true" : "false"), "writeCompleted" },
            { new StringContent(req.ProgrammerDeviceId.ToString()), "programmerDeviceId" }
        };
        try
        {
            // The credit id is sent only when one was consumed.
            if (consumedCreditId.HasValue)
                form.Add(new StringContent(consumedCreditId.Value.ToString()), "consumedCreditId");
            if (readBack is not null)
            {
                var bin = new ByteArrayContent(readBack);
                bin.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                form.Add(bin, "binFile", $"readback-{licenceKey:N}.bin");
                _log.LogInformation("Verification-failure report for {Operation} carries a {Bytes}-byte read-back", req.Operation, readBack.Length);
            }
            else
            {
                _log.LogWarning("Verification-failure report for {Operation} carries NO read-back; " +
                    "the admin portal will offer only Leave Open / Reject for it", req.Operation);
            }

            try
            {
                // CancellationToken.None: the report is sent even if the flash was cancelled.
                var resp = await http.PostAsync("api/v1/submission/verification-failure", form, CancellationToken.None);
                // 409 means a report for this ECU is already on file and is logged as information;
                // other failures are logged for manual reconciliation and never thrown.
                if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                    _log.LogInformation("Verification failure already on file for this ECU (409); not duplicated");
                else if (!resp.IsSuccessStatusCode)
                    _log.LogError("verification-failure submission returned {Status}; manual reconciliation may be needed", resp.StatusCode);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Verification-failure submission to Talbetro failed");
            }
        }
        finally { form?.Dispose(); }
    }

    /// <summary>
    /// The licence key travels in the query string; any non-success status throws
    /// FlashServiceException with the numeric code.
    /// </summary>
    private static async Task<byte[]> DownloadBinAsync(HttpClient http, Guid binFileId, Guid licenceKey, CancellationToken ct)
    {
        using var resp = await http.GetAsync($"api/v1/bin-files/{binFileId}/download?licenceKey={licenceKey}", ct);
        if (!resp.IsSuccessStatusCode) throw new FlashServiceException($"Failed to download bin file ({(int)resp.StatusCode}).");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Any refused status throws FlashServiceException with the server's message where one is
    /// found; a success with a JSON null body returns null, which callers check.
    /// </summary>
    private static async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(
        HttpClient http, string url, TRequest body, CancellationToken ct)
    {
        var resp = await http.PostAsJsonAsync(url, body, ct);
        if (!resp.IsSuccessStatusCode)
            throw new FlashServiceException(
                await ApiErrorReader.MessageAsync(resp, $"The server rejected the request ({(int)resp.StatusCode})."));
        return await resp.Content.ReadFromJsonAsync<TResponse>(ct);
    }

    /// <summary>
    /// Holds the flash state, the device activity label and the operation's correlation id for
    /// the duration of one device operation.
    /// </summary>
    private readonly struct FlashGateScope : IDisposable
    {
        /// <summary>
        /// Flash state held from construction to Dispose.
        /// </summary>
        private readonly IEcuFlashStateService _state;
        private readonly IDisposable? _displayScope;
        private readonly OperationCorrelation.Scope _correlation;

        public FlashGateScope(
            IEcuFlashStateService state,
            string operation,
            Guid? programmerDeviceId,
            Guid? licenceKey,
            Programmer.IProgrammerDisplay? display,
            Programmer.ProgrammerActivity activity)
        {
            // The correlation starts first, then the flash state is held and described, then the
            // activity label is shown.
            _correlation = OperationCorrelation.Begin(null);
            _state = state;
            _state.Begin();
            _state.Describe(operation, programmerDeviceId, licenceKey);
            _displayScope = display?.Show(activity);
        }

        /// <summary>
        /// Undoes the constructor in reverse order: label, flash state, correlation.
        /// </summary>
        public void Dispose()
        {
            // A failing display label must not keep the flash state held.
            try { _displayScope?.Dispose(); }
            catch { }
            // Runs even when disposing the label threw, so the flash state is always released.
            _state.End();
            _correlation.Dispose();
        }
    }
}
