/*
 * Drives the write side of the main view: the gates a flash must pass, the tune picker that starts
 * it, and the dev simulator strip. OpenPickerAsync checks the detected resolution, the
 * missing-checksum block and the licence-key recognise prompt, then loads the model's tunes. It
 * builds the write view model through the launcher and wires its callbacks back here, so a
 * replaced ECU, a finished flash or a settled owner updates detection, credits and the panels. The
 * identity rechecks wrap their device I/O in _flashState.Begin and End inside try/finally, which
 * keeps the bus held busy until each check returns. OpenMyAccountAsync hands the session to the
 * portal with a one-shot ticket.
 */
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Auth;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ──────────────────────────────────────────────────────────────────
    // Alnovex/WRT recognition gate — asked before a flash.
    // ──────────────────────────────────────────────────────────────────

    // Does this connection need the Recognise prompt before a flash: a
    // Alnovex-licensed unit with a readable key that is either a duplicate or
    // not yet pinned to a group and carrying no entitled groups.
    internal static bool NeedsAlnovexWriteDecision(
        ResolveEcuResponse? resolution,
        string? alnovexKeyHex)
    {
        // Any missing piece means there is nothing to recognise, so there is no prompt: no key was
        // read, there is no resolution, the unit is not licensed, or its status is Unverifiable.
        if (string.IsNullOrWhiteSpace(alnovexKeyHex) || resolution is null ||
            !resolution.IsAlnovexLicensed || resolution.Status == EcuStatus.Unverifiable)
        {
            return false;
        }
        // A duplicate prompts even when the unit is recognised or has entitled groups. Example: a
        // licensed unit with a key read, not a duplicate, a null RecognisedLicenceGroupId and null
        // or empty EntitledGroups gives true. The same unit with one entitled group gives false.
        if (resolution.DuplicateAlnovexKey)
        {
            return true;
        }
        // Recognised units and units with entitled groups flow on.
        return resolution.RecognisedLicenceGroupId is null && resolution.EntitledGroups is not { Count: > 0 };
    }

    /// <summary>
    /// Maps the three-way prompt onto the write choice: Yes submits, No flashes as a new ECU, and
    /// any other answer is Cancel.
    /// </summary>
    private AlnovexWriteChoice AskAlnovexWriteChoice(bool isDuplicate)
    {
        // Only the opening paragraph, the YES detail and the title differ between the duplicate
        // and unrecognised cases. The NO and CANCEL text is shared.
        string reason = isDuplicate
            ? "This ECU's Alnovex/WRT key has already been adopted into MELVARIO by another unit, so this looks like a duplicate.\n\n"
            : "This ECU has a Alnovex/WRT key that Talbetro hasn't recognised yet.\n\n";
        string submitDetail = isDuplicate
            ? "an admin reviews the two units and decides whether to recognise this one or reject it."
            : "an admin maps the unit to a tune, after which it can be adopted.";

        PromptChoice choice = _prompt.Choose(
            reason
            + "YES: send it to Talbetro.\n"
            + "Read-only; nothing is written or flashed, and no credit is used. "
            + submitDetail
            + "\n\nNO: flash it now as a new ECU.\n"
            + "An ordinary New Flash: it CONSUMES A CREDIT and grants no free legacy coverage for the groups this unit was tuned in under Alnovex.\n\n"
            + "CANCEL: do nothing for now.",
            isDuplicate ? "Duplicate Alnovex/WRT Key" : "Unrecognised Alnovex/WRT Key");
        return choice switch
        {
            PromptChoice.Yes    => AlnovexWriteChoice.Submit,
            PromptChoice.No     => AlnovexWriteChoice.FlashAnyway,
            _                   => AlnovexWriteChoice.Cancel,
        };
    }

    // The recognise prompt's YES leg: a read that submits the key for recognition.
    private async Task SubmitAlnovexRecognitionAsync(string alnovexKey, string? modelNumber)
    {
        string? message = null;
        // The submit runs inside the same read-with-progress wrapper as other reads. The lambda
        // captures message, which is read only after the wrapper returns.
        bool ok = await ExecuteReadWithProgressAsync(async (progress, ct) =>
        {
            message = await _flashService.SubmitAlnovexLicenceAsync(
                alnovexKey, modelNumber, _deviceSvc.ProgrammerDeviceId, progress, ct);
        }, "Read and Submit to Talbetro");

        // Only a successful run reports here; on false nothing is shown. A null message from the
        // server falls back to the generic text.
        if (ok)
        {
            _prompt.Inform(message ?? "Submitted to Talbetro for recognition.",
                "Read and Submit to Talbetro", PromptSeverity.Info);
        }
    }

    /// <summary>
    /// Re-runs detection after a flash that keeps the panel (see OnFlashCompleted).
    /// </summary>
    private Task RefreshDetectedEcuAsync() => RunDetectAsync(false);

    [RelayCommand]
    private Task RefreshCreditsAsync() => RefreshCreditBalancesAsync();

    /// <summary>
    /// The same list goes to the stored field, the account panel and, when open, the write screen.
    /// The stored copy seeds a write screen opened later.
    /// </summary>
    private void ApplyCreditBalances(IReadOnlyList<CreditBalanceItem> balances)
    {
        _creditBalances = balances;
        AccountPanel.CreditBalances = balances;
        if (WriteEcuVm is not null)
        {
            WriteEcuVm.CreditBalances = balances;
        }
    }

    // Refresh credits from /accounts/me — credit granted in the portal
    // isn't pushed to this client otherwise. Best-effort: failures are ignored.
    internal async Task RefreshCreditBalancesAsync()
    {
        // When signed out there is no account to ask, so nothing is fetched and the balances stay
        // as they were.
        if (!IsSignedIn)
        {
            return;
        }
        try
        {
            var http = _httpFactory.CreateClient("melvario-api");
            // This uses the melvario-api client, so AuthHttpHandler puts the signed-in operator on
            // the request.
            var me = await http.GetFromJsonAsync<AccountMeResponse>(AccountMeUrl);
            if (me is not null)
            {
                // Balances are mapped to name and balance pairs and copied to an array before they
                // are applied. A null body leaves the balances untouched.
                ApplyCreditBalances(me.CreditBalances
                    .Select(c => new CreditBalanceItem(c.Name, c.Balance))
                    .ToArray());
            }
        }
        catch (Exception)
        {
        }
    }

    // ── Stock-write checks ──

    // Stock-write pre-check: local preflight problems plus the server's
    // write-blocked check. True when all clear; otherwise the problems are shown.
    private async Task<bool> StockWriteChecksPassAsync(Guid binFileId, Guid programmerDeviceId,
        Guid licenceKey, FlashOperation operation, string title)
    {
        // Starts from a copy of the local preflight problems so the server's blocker can be
        // appended. When there is no preflight, the list starts empty.
        var problems = new List<string>(_preflight?.Problems() ?? Array.Empty<string>());
        // The check is asked as a stock write: no model number or key is sent, ModelNumberWasRead
        // is false and BeforeWaivers is true. The nominee is flagged inline whenever an inline
        // customer token exists.
        string? blocker = await _flashService.CheckWriteBlockedAsync(new(
            binFileId, programmerDeviceId, operation, licenceKey, _nomineeAccountId,
            DetectedModelNumber: null, AlnovexKeyHex: null, ModelNumberWasRead: false, BeforeWaivers: true,
            NomineeIsInline: _inlineCustomerToken is not null));
        if (blocker is not null)
        {
            problems.Add(blocker);
        }
        // The checks pass only when both sources found nothing. Otherwise every problem is shown
        // together in one warning, and false stops the write.
        if (problems.Count == 0)
        {
            return true;
        }
        _prompt.Inform(WriteEcuViewModel.FormatWriteProblems(problems), title, PromptSeverity.Warning);
        return false;
    }

    // Final voltage re-check just before a stock write.
    private bool StockWriteFinalVoltageOk(string title)
    {
        // Re-reads the same preflight problems just before the write. A null preflight or an empty
        // list passes.
        IReadOnlyList<string>? voltage = _preflight?.Problems();
        if (voltage is not { Count: > 0 })
        {
            return true;
        }
        _prompt.Inform(WriteEcuViewModel.FormatWriteProblems(voltage), title, PromptSeverity.Warning);
        return false;
    }

    // Acts on the pre-write identity recheck. Returns true to flash, false if the
    // unit changed (or couldn't be read) — screen closed, detection refreshed or cleared.
    private async Task<bool> HandleStockSecondDetectAsync(SecondDetectResult? second, string title)
    {
        // A null recheck result gives no verdict, so nothing is flashed.
        if (second is null)
        {
            return false;
        }
        switch (second.Verdict)
        {
            case SecondDetectVerdict.Same:
                return true;
            case SecondDetectVerdict.Changed:
                _prompt.Inform(
                    "A different ECU is connected to the one that was detected, so the write was abandoned and nothing was written.\n\n" +
                    "The Detected ECU details have been updated for the unit that is connected now.",
                    title, PromptSeverity.Warning);
                // Reopening the picker is requested only when the write screen was the one in use,
                // and that flag is read before the screen is closed.
                _reopenPickerAfterDetection = _writeScreenActive;
                CloseWriteScreen();
                // Detection is refreshed from the recheck's own read, so the panel shows the
                // connected unit without another Detect.
                await RefreshDetectedEcuFromReadAsync(second);
                return false;
            default:
                // Any other verdict counts as unreadable. Detection is cleared rather than kept,
                // because the connected unit is unknown.
                _prompt.Inform(
                    "The connected ECU could not be read before writing, so the write was abandoned and nothing was written.\n\n" +
                    "Check the harness and run Detect ECU again.",
                    title, PromptSeverity.Warning);
                CloseWriteScreen();
                ClearDetection();
                return false;
        }
    }

    /// <summary>Clear the Ecu Model panel and free up buttons.</summary>
    [RelayCommand]
    private void ClearDetection()
    {
        // Resets both the detection state and the panel and turns off the write flag. It then
        // raises change for each property derived from detection and re-evaluates the commands
        // that depend on it.
        _detection.Reset();
        DetectedEcuPanel.Reset();
        SetWriteActive(false);
        OnPropertyChanged(nameof(DetectionStateMessage));
        OnPropertyChanged(nameof(IsUnknownEcuDetected));
        OnPropertyChanged(nameof(StatusBarEcuText));
        OnPropertyChanged(nameof(DetectHintText));
        NotifyDetectionDependentCommands();
    }

    // No checksum algorithm ⇒ the app can't produce a compatible bin, so
    // writing is refused outright.
    private bool BlockedByMissingChecksum()
    {
        // Returns true when the write was blocked, after the operator has already been told.
        // Callers stop on true.
        if (!WriteBlockedByMissingChecksum)
        {
            return false;
        }
        _prompt.Inform(
            "This ECU model has no checksum algorithm recorded, so a write would produce a bin the ECU rejects. Writing is blocked.\n\nContact Talbetro.",
            "Cannot Write ECU", PromptSeverity.Warning);
        return true;
    }

    // Marks the ECU bus busy until the returned scope is disposed.
    private IDisposable EcuOperationScope()
    {
        _flashState.Begin();
        return new EcuOperationRelease(_flashState);
    }

    // Same-ECU recheck with the bus held busy for its duration.
    private async Task<SecondDetectResult> GatedConfirmSameEcuAsync(
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // This brackets the call directly rather than through EcuOperationScope. End runs even
        // when the recheck throws or is cancelled.
        _flashState.Begin();
        try
        {
            // OpenPickerAsync passes this method to the write view model as its same-ECU recheck.
            return await _detection.ConfirmSameEcuAsync(progress, ct);
        }
        finally
        {
            _flashState.End();
        }
    }

    // Confirms the unit now on the link is the one Detect ECU read. The bus
    // is held busy for the whole check.
    private async Task<bool> EnsureWorkingEcuAsync(string operationName,
        CancellationToken ct = default)
    {
        // Same Begin/End pair as GatedConfirmSameEcuAsync. The bus stays held through any prompt
        // RunIdentityCheckAsync shows, and is released on every return path.
        _flashState.Begin();
        try
        {
            return await RunIdentityCheckAsync(operationName, ct);
        }
        finally
        {
            _flashState.End();
        }
    }

    private async Task<bool> RunIdentityCheckAsync(string operationName, CancellationToken ct)
    {
        EcuIdentityCheck check;
        try
        {
            // Only Mismatch, or an Unavailable that the operator declines, stops the operation.
            // Every other verdict returns true.
            check = await _detection.VerifyWorkingEcuAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // An abort elsewhere isn't a verdict on the ECU — don't claim it changed.
            return false;
        }

        // Example: Unavailable with an empty Expected names "the unit you detected". Answering Yes
        // returns true and the operation continues unchecked; answering No returns false.
        if (check.Verdict == EcuIdentityVerdict.Unavailable)
        {
            // No answer is not proof of a change — let the operator decide.
            string expected = string.IsNullOrWhiteSpace(check.Expected)
                ? "the unit you detected" : check.Expected;
            return _prompt.Confirm(
                $"The ECU did not answer, so {operationName} cannot confirm which unit is connected.\n\n" +
                $"Expected: {expected}\n" +
                $"Read now: no model number returned\n\n" +
                "Both the diagnostic check and a direct protocol read were tried. An ECU that answers " +
                "neither usually means the lead is loose or the unit is not powered, in which case " +
                $"continuing risks writing to a unit you have not checked.\n\nContinue with {operationName} anyway?",
                "ECU identity not confirmed", PromptSeverity.Warning);
        }
        if (check.Verdict != EcuIdentityVerdict.Mismatch)
        {
            return true;
        }
        _prompt.Inform(
            "A different ECU is connected.\n\n" +
            $"Detected earlier: {check.Expected}\n" +
            $"Connected now: {check.Actual}\n\n" +
            $"{operationName} has been cancelled. Press Detect ECU to read the unit that is now " +
            "connected.",
            "ECU changed", PromptSeverity.Warning);
        // A mismatch clears detection, so the stale unit cannot be written to; the operator has to
        // detect again.
        ClearDetection();
        return false;
    }

    /// <summary>
    /// Falls back to the locally held source service when none is registered, so the properties
    /// below always have a source to read.
    /// </summary>
    private IEcuSourceService EcuSourceSvc =>
        _sp.GetService<IEcuSourceService>() ?? _fallbackEcuSource;

    // ── DEV bar (dev ECU simulator) ──
    // The simulator is only registered in dev runs.
    public bool IsDevEcuSimulator => _sp.GetService<IDevEcuSimulator>() is not null
                                     && EcuSourceSvc.Current == EcuSource.Simulated;

    public string EcuSourceBadge => "SIMULATED ECU";
    // Toolbar chip tracks the live source.
    public bool IsEcuSimulated => EcuSourceSvc.Current == EcuSource.Simulated;

    /// <summary>
    /// Raises change for each source-dependent flag together with the staged verify flags, so the
    /// whole dev strip refreshes at once.
    /// </summary>
    private void NotifyEcuSourceChanged()
    {
        OnPropertyChanged(nameof(IsDevEcuSimulator));
        OnPropertyChanged(nameof(IsEcuSimulated));
        OnPropertyChanged(nameof(IsVerifyFailOnceArmed));
        OnPropertyChanged(nameof(IsVerifyFailAlwaysArmed));
        OnPropertyChanged(nameof(IsVerifyReadFaultOnceArmed));
        OnPropertyChanged(nameof(IsVerifyReadFaultTwiceArmed));
    }

    // Simulator BIN quick picks read from configuration; entries without a
    // path are skipped, so absent configuration simply means no defaults.
    private List<(string Label, string Path)> DevBinDefaults() =>
        _config.GetSection("SimulatorBins").GetChildren()
            .Select(s => (Label: s["Label"] ?? "Sample bin", Path: s["Path"] ?? ""))
            .Where(o => !string.IsNullOrWhiteSpace(o.Path))
            .ToList();

    [RelayCommand]
    private void SwapBenchEcu()
    {
        // With no simulator registered, the command does nothing.
        var simulator = _sp.GetService<IDevEcuSimulator>();
        if (simulator is null) return;
        // The picker gets the configured quick picks, whether a bench unit already exists, and the
        // current source. A cancelled pick, or one without bytes, ends here.
        var picked = _dialogs.PickDevBin(DevBinDefaults(), simulator.HasBenchEcu, false, EcuSourceSvc.Current);
        var bytes = picked?.Bytes;
        if (bytes is null) return;

        // The app keeps showing the previous unit, so the next operation should
        // trip the swap guard.
        simulator.LoadBenchBin(bytes);
        _prompt.Inform(
            "The simulated ECU has been replaced. The app still shows the previously detected unit.\n\n" +
            "Start an operation to exercise the swap guard — it should warn that a different ECU is connected, then re-detect.\n\n" +
            "Verify - Full and Read and Submit to Talbetro warn straight away (R331). " +
            "Write ECU, Flash to Stock and Return to Stock warn at CHECKS 2, after the waivers and just before the erase — so work through the waiver screen to reach it.",
            "Simulated ECU swapped", PromptSeverity.Info);
    }

    // Staged read-back verify failure.
    public bool IsVerifyFailOnceArmed => _sp.GetService<IDevEcuSimulator>()?.VerifyFailure == DevVerifyFailure.Once;
    public bool IsVerifyFailAlwaysArmed => _sp.GetService<IDevEcuSimulator>()?.VerifyFailure == DevVerifyFailure.Always;

    [RelayCommand]
    private void StageVerifyFailure(DevVerifyFailure mode)
    {
        var simulator = _sp.GetService<IDevEcuSimulator>();
        if (simulator is null) return;
        // The same button disarms, so no dead "off" entry is needed.
        simulator.VerifyFailure = simulator.VerifyFailure == mode ? DevVerifyFailure.None : mode;
        // Both flags are raised because the setting holds a single mode, so arming one mode
        // disarms the other.
        OnPropertyChanged(nameof(IsVerifyFailOnceArmed));
        OnPropertyChanged(nameof(IsVerifyFailAlwaysArmed));
        // The message follows the new state, so a second press on the same mode shows the cleared
        // text.
        _prompt.Inform(simulator.VerifyFailure switch
        {
            DevVerifyFailure.Once =>
                "The next write’s read-back will FAIL ONCE.\n\n" +
                "You will be offered a rewrite; accept it and the rewrite succeeds. Stages the unit that was rescued — " +
                "flash_verification_failed and flash_retry_attempted on the log, and a flash that ends well.\n\n" +
                "Decline the rewrite instead and it becomes an ordinary reported failure.",
            DevVerifyFailure.Always =>
                "EVERY read-back on the next write will fail.\n\n" +
                "You will be offered a rewrite; it fails too. The credit is charged before the write, so the failure is " +
                "submitted bound to that consumed credit and the ECU is write-blocked pending Talbetro.",
            _ => "Read-back verify is back to normal (always succeeds)."
        }, simulator.VerifyFailure == DevVerifyFailure.None ? "Verify failure cleared" : "Verify failure ARMED",
           PromptSeverity.Info);
    }

    // Staged comms fault on the verify read, distinct from the mismatch above.
    public bool IsVerifyReadFaultOnceArmed => _sp.GetService<IDevEcuSimulator>()?.VerifyReadFault == DevVerifyReadFault.Once;
    public bool IsVerifyReadFaultTwiceArmed => _sp.GetService<IDevEcuSimulator>()?.VerifyReadFault == DevVerifyReadFault.Twice;

    [RelayCommand]
    private void StageVerifyReadFault(DevVerifyReadFault mode)
    {
        var simulator = _sp.GetService<IDevEcuSimulator>();
        if (simulator is null) return;
        // The same button disarms, so no dead "off" entry is needed.
        simulator.VerifyReadFault = simulator.VerifyReadFault == mode ? DevVerifyReadFault.None : mode;
        // Same toggle as StageVerifyFailure, but on the separate VerifyReadFault setting, so a
        // read fault and a verify mismatch can be armed at the same time.
        OnPropertyChanged(nameof(IsVerifyReadFaultOnceArmed));
        OnPropertyChanged(nameof(IsVerifyReadFaultTwiceArmed));
        _prompt.Inform(simulator.VerifyReadFault switch
        {
            DevVerifyReadFault.Once =>
                "The next write’s verify read will FAULT ONCE, as a programmer receive overrun does.\n\n" +
                "The app resets the connection and reads the ECU once more. That read succeeds, so the write verifies and " +
                "ends well, with flash_retry_attempted (“re-reading”) on the flash log. The ECU is not written again.\n\n" +
                "Stays armed for every write until switched off.",
            DevVerifyReadFault.Twice =>
                "The next write’s verify read will FAULT TWICE.\n\n" +
                "The re-read faults too, so the write is reported as a verification failure, as it would be on hardware.\n\n" +
                "Stays armed for every write until switched off.",
            _ => "Verify reads are back to normal."
        }, simulator.VerifyReadFault == DevVerifyReadFault.None ? "Verify read fault cleared" : "Verify read fault ARMED",
           PromptSeverity.Info);
    }

    // Staged write failure after the erase.
    public bool IsWriteFailAfterEraseArmed => _sp.GetService<IDevEcuSimulator>()?.FailWriteAfterErase ?? false;

    [RelayCommand]
    private void StageWriteFailAfterErase()
    {
        var simulator = _sp.GetService<IDevEcuSimulator>();
        if (simulator is null) return;
        // Same button disarms — no dead "off" entry in the strip.
        simulator.FailWriteAfterErase = !simulator.FailWriteAfterErase;
        OnPropertyChanged(nameof(IsWriteFailAfterEraseArmed));
        // Arming uses Warning severity, because the staged failure erases the simulated unit;
        // clearing it is Info.
        _prompt.Inform(simulator.FailWriteAfterErase
            ? "The next write will ERASE the simulated ECU and then fail mid-stream.\n\n" +
              "The unit is left all-0xFF — no part number, no serial, no licence key — which is what an interrupted write really leaves behind.\n\n" +
              "Then try these, in order:\n" +
              "  1. Detect ECU — it should be named as ERASED, not offered as an unknown model.\n" +
              "  2. Write again WITHOUT re-detecting — the flash record should say the write began on an erased chip.\n\n" +
              "Arms for ONE write only, so step 2 can succeed."
            : "The staged post-erase write failure is cleared.",
           simulator.FailWriteAfterErase ? "Post-erase failure ARMED" : "Post-erase failure cleared",
           simulator.FailWriteAfterErase ? PromptSeverity.Warning : PromptSeverity.Info);
    }

    // Staged "won't answer" ECU for the identity check.
    public bool IsIdentifySilenced => _sp.GetService<IDevEcuSimulator>()?.SilenceIdentify ?? false;

    [RelayCommand]
    private void StageSilentIdentify()
    {
        var simulator = _sp.GetService<IDevEcuSimulator>();
        if (simulator is null) return;
        // A plain toggle; the prompt then describes the state just set.
        simulator.SilenceIdentify = !simulator.SilenceIdentify;
        OnPropertyChanged(nameof(IsIdentifySilenced));
        _prompt.Inform(simulator.SilenceIdentify
            ? "The simulated ECU will not answer the identity check.\n\n" +
              "Start any operation (Write, Flash to Stock, Return to Stock, Verify, " +
              "Read and Submit) — it should warn that the identity could not be confirmed and let you " +
              "choose whether to continue. Answering No must cancel the operation.\n\n" +
              "This is what a loose lead or an unpowered ECU looks like on real hardware."
            : "The simulated ECU answers the identity check again.",
           simulator.SilenceIdentify ? "Identify silenced (dev)" : "Identify restored",
           PromptSeverity.Info);
    }

    /// <summary>
    /// The command is enabled through CanWriteEcu. The busy scope ends when OpenPickerAsync
    /// returns, so it covers opening the picker and not the later write.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWriteEcu))]
    private async Task WriteEcuAsync()
    {
        // Busy while the picker is being opened.
        var busy = EcuOperationScope();
        try
        {
            await OpenPickerAsync(refreshing: false);
        }
        finally
        {
            busy?.Dispose();
        }
    }

    // Shared path for Write ECU and refresh re-entry. refreshing=true re-checks
    // the write gates silently. Returns false if no picker was opened.
    private async Task<bool> OpenPickerAsync(bool refreshing)
    {
        // Without a resolved model id there is nothing to load tunes for, so no picker opens.
        var resolution = _detection.Resolution;
        var ecuModelId = resolution?.EcuModelId;
        if (ecuModelId is null)
        {
            return false;
        }

        // A refresh skips the prompts. It returns false without a message if the panel no longer
        // allows a write or the checksum block applies.
        if (refreshing && (!DetectedEcuPanel.Commands.CanWrite || WriteBlockedByMissingChecksum))
        {
            return false;
        }

        // A first open shows the checksum message and stops.
        if (!refreshing && BlockedByMissingChecksum())
        {
            return false;
        }

        // Unrecognised or duplicate Alnovex/WRT units get the recognise prompt first.
        if (!refreshing)
        {
            // The recognise prompt runs only on a first open, never on refresh re-entry.
            var alnovexKey = _detection.DetectedEcu?.AlnovexKeyHex;
            if (NeedsAlnovexWriteDecision(resolution, alnovexKey))
            {
                // resolution cannot be null here, because the decision check has just returned
                // true.
                var choice = AskAlnovexWriteChoice(resolution!.DuplicateAlnovexKey);
                if (choice == AlnovexWriteChoice.Submit)
                {
                    // Submit turns the write into the read-and-submit flow, and no picker opens
                    // afterwards.
                    await ReadAndSubmitAsync(null);
                    return false;
                }
                // FlashAnyway falls through to the picker as an ordinary write; only Cancel stops
                // here.
                if (choice == AlnovexWriteChoice.Cancel)
                {
                    return false;
                }
            }
        }

        var http = _httpFactory.CreateClient("melvario-api");
        List<TunePickerItemDto> tunes;
        try
        {
            // A null body becomes an empty list, so the picker still opens with no tunes. A failed
            // request shows the error and opens nothing.
            tunes = await http.GetFromJsonAsync<List<TunePickerItemDto>>(
                $"api/v1/reference-data/ecu-models/{resolution.EcuModelId}/tunes")
                ?? new List<TunePickerItemDto>();
        }
        catch (Exception ex)
        {
            _prompt.Inform("Failed to load tunes.\n\n" + ex.Message, "Error", PromptSeverity.Error);
            return false;
        }

        // True only when the operator is a dealer (dealer-or-admin but not admin) and the unit is
        // Unlicensed.
        bool untunedFirst = IsDealerOrAdmin && !IsAdmin
            && resolution.Status == EcuStatus.Unlicensed;
        bool operatorOwnsEcu = EcuOwnerIsOperatorFor(resolution);

        // Arguments are positional. The nomination callback yields an update only when
        // OpenNomination returns true, the passive-open slot is null, and GatedConfirmSameEcuAsync
        // is supplied as the recheck.
        var viewModel = _writeEcuLauncher.Create(new(
            resolution,
            _deviceSvc.ProgrammerDeviceId,
            tunes,
            _nomineeAccountId,
            _inlineCustomerToken,
            _detection.DetectedEcu?.AlnovexKeyHex,
            _nomineeName,
            _nomineeEmail,
            _inlineCustomerToken is not null,
            untunedFirst,
            operatorOwnsEcu,
            IsDealerOrAdmin && !IsAdmin,
            () => OpenNomination() ? BuildNominationUpdate() : null,
            EditInlineCustomerAsync,
            // Passive open: no operator action ⇒ no device I/O.
            null,
            GatedConfirmSameEcuAsync,
            resolution.Ecu?.OwnerName,
            resolution.Ecu?.OwnerEmail,
            _operatorAccountId,
            IsDealerOrAdmin && !IsAdmin,
            TransferDetectedEcuToNomineeAsync));
        // The launcher may return no screen; then the write flag and WriteEcuVm stay as they were.
        if (viewModel is null)
        {
            return false;
        }
        viewModel.OnNavigateBack = CloseWriteScreen;
        viewModel.OnEcuChangeDetected = ClearDetection;
        // The connected unit is no longer the one detected: close, read the one
        // connected, and reopen the picker afterwards.
        viewModel.OnDetectedEcuReplaced = second =>
        {
            // Unlike the Changed branch of HandleStockSecondDetectAsync, reopening is always
            // requested here. The refresh is started without being awaited.
            CloseWriteScreen();
            _reopenPickerAfterDetection = true;
            _ = RefreshDetectedEcuFromReadAsync(second);
        };
        viewModel.OnFlashCompleted = licenceKey =>
        {
            // A licence key means the write ended pinned to it. Example: a key with the ClearPanel
            // action calls CompleteVerifiedWriteAsync(key); ClearPanel without a key clears
            // detection; any other action re-detects.
            bool pinned = licenceKey is not null;
            if (LicensedWritePostSummaryAction(pinned) == PostSummaryAction.ClearPanel)
            {
                if (licenceKey is { } key) CompleteVerifiedWriteAsync(key);
                else ClearDetection();
            }
            else
            {
                _ = RefreshDetectedEcuAsync();
            }
            // Balances may have changed with the write; failure is silent.
            _ = RefreshCreditBalancesAsync();
        };
        // Callbacks and balances are set before WriteEcuVm is assigned and the write flag turned
        // on, so the screen already has them when it becomes current.
        viewModel.OnOwnerSettled = AdoptCommittedOwner;
        viewModel.CreditBalances = _creditBalances;
        WriteEcuVm = viewModel;
        SetWriteActive(true);
        return true;
    }

    [RelayCommand]
    // Opens the portal's account page in the operator's browser. With a live
    // session a one-shot handoff ticket joins the URL so the portal adopts it.
    private async Task OpenMyAccountAsync()
    {
        // Trailing slashes are trimmed so that /open joins with exactly one slash. A built-in
        // default is used when WebPortal:Url is unset.
        string baseUrl = _config["WebPortal:Url"]?.TrimEnd('/') ?? "https://portal.example";
        string url = $"{baseUrl}/open";
        // A ticket takes the place of the email hint, so the two are never both added. With
        // neither a ticket nor an email, the plain URL opens.
        string? ticket = await MintHandoffTicketAsync();
        if (ticket is not null)
        {
            url += "?t=" + Uri.EscapeDataString(ticket);
        }
        else if (!string.IsNullOrWhiteSpace(AccountPanel.Email))
        {
            // No live session to hand off — at least pre-fill the email.
            url += "?hint=" + Uri.EscapeDataString(AccountPanel.Email);
        }
        _dialogs.OpenExternalUrl(url);
    }

    // Mints a one-shot portal handoff ticket for the current session, or null when
    // there is no live session / the mint fails (the caller then opens plain).
    private async Task<string?> MintHandoffTicketAsync()
    {
        try
        {
            var http = _httpFactory.CreateClient("melvario-api");
            // A non-success status returns null rather than throwing, and the caller then opens
            // the page without a ticket.
            using var resp = await http.PostAsJsonAsync("api/v1/auth/handoff", new IssueHandoffRequest("portal"));
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            var result = await resp.Content.ReadFromJsonAsync<IssueHandoffResponse>();
            // A blank or missing ticket counts as none, so the URL never gets an empty t
            // parameter.
            return string.IsNullOrWhiteSpace(result?.Ticket) ? null : result.Ticket;
        }
        catch (Exception)
        {
            // Network and JSON failures also give null, and the account page still opens.
            return null;
        }
    }

    // Summary shown after a Flash to Stock or Return to Stock write.
    internal static StockWriteSummaryContent BuildStockWriteSummary(bool isReturnToStock, bool success,
        IReadOnlyList<string> priorCoverage)
    {
        // For Return to Stock, success means stock and unlicensed with no coverage listed. Failure
        // keeps the prior coverage and the licensed state, because de-licensing is unfinished.
        if (isReturnToStock)
        {
            return success
                ? new StockWriteSummaryContent(true, true,
                    "Return to Stock complete and verified. The licence has been revoked.",
                    "Stock", "Unlicensed", Array.Empty<string>(), null)
                : new StockWriteSummaryContent(true, false,
                    "The write did not verify. Do not start the engine.",
                    "—", "Licensed (de-licensing unfinished)", priorCoverage,
                    "The licence has not been revoked — Talbetro will complete the de-licensing once the bin confirms genuine stock. No credit was returned.");
        }
        // Flash to Stock stays Licensed and lists the prior coverage in both outcomes. Only the
        // headline, the bin label and the advice differ.
        return success
            ? new StockWriteSummaryContent(true, true,
                "Flash to Stock complete and verified.",
                "Stock", "Licensed", priorCoverage, null)
            : new StockWriteSummaryContent(true, false,
                "The write did not verify. Do not start the engine.",
                "—", "Licensed", priorCoverage,
                "Run Flash to Stock again — it is free and keeps the licence. No credit is held and the ECU is not locked.");
    }
}
