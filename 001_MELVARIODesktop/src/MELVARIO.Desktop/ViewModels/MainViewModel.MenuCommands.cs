using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Reflection;
using System.IO;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Ecu;
using MELVARIO.Domain;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Enums;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── Commands ──────────────────────────────────────────────
    [RelayCommand(CanExecute = nameof(CanReadAndSubmit))]
    private async Task ReadAndSubmitAsync(byte[]? alreadyReadBin = null)
    {
        // The scope is disposed when the method ends, so it covers every early return below.
        using var _ = EcuOperationScope();
            // Unknown ECU (model not in catalogue): that opens the model
            // identification dialog, not the read dialog.
            if (_detection.State == EcuDetectionState.UnknownEcu)
            {
                await SubmitUnknownEcuAsync();
                return;
            }

            var resolution = _detection.Resolution;
            if (resolution is null) return;

            var alnovexKey = _detection.DetectedEcu?.AlnovexKeyHex;

            // ALNOVEX-ADOPTION RECOGNITION (read-only):
            //
            // This confirms nothing and licenses nothing: the unit is only submitted
            // for review by an admin.
            if (resolution.IsAlnovexLicensed)
            {
                // This path runs only when a key was read and the unit is either not yet mapped to
                // a licence group or its key is duplicated. A mapped, unique Alnovex unit falls
                // through to the general paths.
                bool duplicateKey = resolution.DuplicateAlnovexKey;
                if ((!resolution.RecognisedLicenceGroupId.HasValue || duplicateKey)
                    && !string.IsNullOrWhiteSpace(alnovexKey))
                {
                    string recognitionMessage = duplicateKey
                        ? "This ECU's Alnovex/WRT key has already been adopted into MELVARIO by another unit.\n\n" +
                          "This reads the connected ECU and sends its data, together with that key, to Talbetro " +
                          "so an admin can review the two units and decide.\n\n" +
                          "• Nothing is written or flashed to the ECU: this is read-only.\n" +
                          "• It does not grant a licence. Talbetro may recognise this unit or reject it.\n\n" +
                          "Read this ECU and submit it to Talbetro now?"
                        : "This reads the connected ECU and sends its data, together with its Alnovex/WRT key, to Talbetro for recognition.\n\n" +
                          "• Nothing is written or flashed to the ECU: this is read-only.\n" +
                          "• It does not grant a licence. An admin reviews the submission and maps the unit to " +
                          "a tune, after which it can be adopted with a New Flash.\n\n" +
                          "Read this ECU and submit it to Talbetro now?";
                    if (!Confirm(recognitionMessage, "Read and Submit to Talbetro"))
                        return;

                    if (!await EnsureWorkingEcuAsync("Read and Submit to Talbetro"))
                        return;

                    // The key is non-null here because of the whitespace check above.
                    await SubmitAlnovexRecognitionAsync(alnovexKey!, resolution.ModelNumber);
                    return;
                }
            }

            // Read-only path when no catalogue record matches the ECU (not found, or
            // its record is lost): read the ECU and send the data for review;
            // nothing on the ECU is changed.
            if (resolution.Ecu is null && resolution.Status is EcuStatus.Unverifiable or EcuStatus.LostRecord)
            {
                if (!Confirm(
                    "This reads the connected ECU and sends its licence key, audit block and read-back bin " +
                    "to Talbetro so its record can be rebuilt or assessed.\n\n" +
                    "• Nothing is written or flashed to the ECU: this is read-only.\n\n" +
                    "Read this ECU and submit it to Talbetro now?",
                    "Read and Submit to Talbetro"))
                    return;

                if (!await EnsureWorkingEcuAsync("Read and Submit to Talbetro"))
                    return;

                LostRecordSubmitResult? recovery = null;
                var submitted = await ExecuteReadWithProgressAsync(async (progress, ct) =>
                    recovery = await _flashService.SubmitLostRecordAsync(
                        _deviceSvc.ProgrammerDeviceId, progress, ct,
                        _detection.Resolution?.MelvarioBaseId,
                        unverifiableKey: resolution.Status == EcuStatus.Unverifiable),
                    "Read and Submit to Talbetro");
                // The operator is told only when the read succeeded and the service returned a
                // result.
                if (submitted && recovery is not null)
                    _prompt.Inform(recovery.Message, "Read and Submit to Talbetro");

                return;
            }

            var ecu = resolution.Ecu;
            // Without a catalogue record, the dialog gets placeholder model and tune text.
            var outcome = ecu is not null
                ? _dialogs.ReadAndSubmit(ecu.EcuModel, ecu.InstalledTune)
                : _dialogs.ReadAndSubmit(resolution.ModelNumber ?? "(model not identified)", "Stock / unlicensed");

            var dialog = outcome;
            if (dialog is null) return;

            if (!await EnsureWorkingEcuAsync("Read and Submit to Talbetro"))
                return;

            // The client reports the part number it read; the server runs the analysis.
            var reportedPartNumber = _detection.DetectedPartNumber;
            // This is checked after the working-ECU check but before any read, so a missing part
            // number stops the command without reading anything.
            if (string.IsNullOrWhiteSpace(reportedPartNumber))
            {
                _prompt.Inform(
                    "The ECU's part number is not available.\n\n" +
                    "Re-detect the unit and try again.",
                    "Read and Submit to Talbetro",
                    PromptSeverity.Warning);
                return;
            }

            string? resultMsg = null;
            var succeeded = await ExecuteReadWithProgressAsync(async (progress, ct) =>
                resultMsg = await _flashService.SubmitDiagnosticAsync(
                    resolution.Ecu?.LicenceKey,
                    reportedPartNumber,
                    _deviceSvc.ProgrammerDeviceId,
                    dialog.Notes, progress, ct,
                    alreadyReadBin),
                "Read and Submit to Talbetro");
            if (succeeded)
                _prompt.Inform(resultMsg ?? "Submitted to Talbetro for diagnostic analysis.", "Read and Submit to Talbetro");
    }

    [RelayCommand(CanExecute = nameof(CanSubmitUnknownEcu))]
    private async Task SubmitUnknownEcuAsync()
    {
        using var _ = EcuOperationScope();
            var identify = _dialogs.IdentifyUnknownEcu(_detection.UnknownModelNumber);
            if (identify is null) return;

            var reported = identify.ReportedModelNumber;
            // A blank model number ends the command quietly, with no message.
            if (string.IsNullOrWhiteSpace(reported)) return;
            string? resultMsg = null;
            var succeeded = await ExecuteReadWithProgressAsync(async (progress, ct) =>
                resultMsg = await _flashService.SubmitUnknownEcuModelAsync(
                    reported, identify.SuggestedEngineId, identify.SuggestedEcuModelId,
                    identify.Notes, _detection.ReportedIdentity, progress, ct),
                "Identify & Submit to Talbetro");
            if (succeeded)
                _prompt.Inform(resultMsg ?? "Submitted to Talbetro for identification.", "Identify & Submit Unknown ECU");
    }

    private bool CanIdentifyEcu() => CanDetectEcu();

    [RelayCommand(CanExecute = nameof(CanIdentifyEcu))]
    private async Task IdentifyEcuAsync()
    {
        if (!await RunDetectAsync(promptDevBin: true))
            return;
        if (_detection.Resolution is null) return;

        var model = _detection.Resolution?.Ecu?.EcuModel
            ?? _detection.DetectedEcu?.EcuModelName;

        // An unknown model adds no leading line, so the message starts with the key text.
        var modelLine = string.IsNullOrWhiteSpace(model) ? "" : model + "\n\n";

        var key = IdentifiedLicenceKeyText();

        if (key is null)
        {
            _prompt.Inform(modelLine +
                "This ECU carries no Talbetro licence key.\n\n" +
                "A stock or unlicensed unit has nothing to identify. Write a tune to it first.",
                "Identify ECU");
            return;
        }

        _prompt.Inform(modelLine + "Licence key\n" + key, "Identify ECU");
    }

    /// <summary>
    /// The licence key to SHOW for the detected ECU: the catalogue's copy once the
    /// service has resolved one, otherwise the raw key read off the ECU.
    /// </summary>
    private string? IdentifiedLicenceKeyText()
    {
        var fromCatalogue = _detection.Resolution?.Ecu;
        if (fromCatalogue is not null)
            return fromCatalogue.LicenceKey.ToString().ToUpperInvariant();

        var raw = _detection.DetectedLicenceKeyHex;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Raw hex that parses as a Guid is shown in Guid form. Otherwise the raw text is shown
        // upper-cased.
        return ParseLicenceKeyHex(raw) is { } guid
            ? guid.ToString().ToUpperInvariant()
            : raw.ToUpperInvariant();
    }

    private bool CanSendFlashLog() => NotBusy;

    /// <summary>
    /// Uploads the flash-log entries not already sent to Talbetro. The local log
    /// itself is always kept.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSendFlashLog))]
    private async Task SendFlashLogAsync()
    {
        // This is checked before the confirm, so the operator is not asked to send nothing.
        if (!_flashLog.HasPendingEntries())
        {
            _prompt.Inform(
                "There's nothing new to send: every ECU write recorded on this computer has already been " +
                "sent to Talbetro.\n\n" +
                "The local log is kept on this machine regardless, so your record of past writes is not lost.",
                "Send Flash Log");
            return;
        }

        if (!_prompt.Confirm("Send Flash Log to Talbetro for review?", "Send Flash Log to Talbetro"))
            return;

        try
        {
            var uploaded = await _flashLog.UploadAsync();
            _prompt.Inform(
                uploaded is null
                    ? "There was nothing to send."
                    : $"Flash log sent to Talbetro for review.\n\nReference: {uploaded.FlashLogSubmissionId}",
                "Send Flash Log");
        }
        catch (Exception ex)
        {
            _prompt.Inform(
                "Could not send the flash log.\n\n" +
                ex.Message + "\n\n" +
                "Please check your connection and try again.",
                "Send Flash Log", PromptSeverity.Warning);
        }
    }

    /// <summary>
    /// Re-sends EVERY record still stored on this computer, regardless of whether it was
    /// already sent, for when Talbetro has lost data. It never deletes anything locally.
    /// </summary>
    [RelayCommand]
    private async Task ResendAllFlashLogsAsync()
    {
        if (!_prompt.Confirm(
                "Re-send EVERY flash-log record still stored on this computer to Talbetro?\n\n" +
                "This is for recovery after Talbetro has lost data, and should only be done if Talbetro has asked " +
                "you to. It re-sends records that were already sent, so Talbetro will see duplicates. That is " +
                "expected, and they are marked as a recovery so nothing is treated as suspicious.\n\n" +
                "Nothing is deleted from this computer, and nothing needs to be connected.",
                "Re-send All Flash Logs", PromptSeverity.Warning))
        {
            return;
        }

        try
        {
            var uploaded = await _flashLog.ResendAllAsync();
            _prompt.Inform(
                uploaded is null
                    ? "There are no flash-log records stored on this computer to send."
                    : $"All stored flash-log records have been re-sent to Talbetro.\n\n" +
                      $"Reference: {uploaded.FlashLogSubmissionId}",
                "Re-send All Flash Logs");
        }
        catch (Exception ex)
        {
            _prompt.Inform(
                "Could not re-send the flash logs.\n\n" +
                ex.Message + "\n\n" +
                "Please check your connection and try again.",
                "Re-send All Flash Logs", PromptSeverity.Warning);
        }
    }

    [RelayCommand(CanExecute = nameof(CanDirectWrite))]
    private async Task DirectWriteAsync()
    {
        var resolution = _detection.Resolution;

        // Direct Write writes the file EXACTLY as it is: it blanks the licence key on
        // the ECU, so a live MELVARIO record is left pointing at a unit that is now blank.
        //
        // "Reflash" is the operation for a change of tune on a licensed ECU: it keeps
        // the licence key on the unit and the record. Ask again before any write while
        // a live record points at this ECU.
        var live = resolution?.Ecu;
        // Only a Licensed record asks for this extra confirmation. Any other status goes straight
        // to the dialog.
        if (live is not null && live.Status == EcuStatus.Licensed
            && !ConfirmDirectWriteOverLiveRecord(live))
        {
            return;
        }

        var dw = _dialogs.DirectWrite(_deviceSvc.ProgrammerDeviceId, resolution?.EcuModelId, resolution?.ModelNumber);
        if (dw is null) return;

        // Local file: write the chosen .bin verbatim. No catalogue id, no licence key —
        // the file's own bytes are the image.
        if (dw.LocalBinPath is { } localPath)
        {
            // Only the local-file path requires a model id. The catalogue path can fall back to
            // the detected model.
            if (dw.EcuModelId is not { } localModelId)
            {
                _prompt.Inform("Direct Write from a local file requires an ECU model.\n\nSelect one and try again.", "Direct Write", PromptSeverity.Warning);
                return;
            }

            byte[] localBin;
            try { localBin = await File.ReadAllBytesAsync(localPath); }
            catch (Exception ex)
            {
                _prompt.Inform($"Could not read the selected file.\n\n{ex.Message}",
                    "Direct Write", PromptSeverity.Error);
                return;
            }

            // The file's length must match the selected ECU model.
            if (dw.SelectedModelBinSize is { } expectedSize && localBin.Length != expectedSize)
            {
                _prompt.Inform(
                    $"This file is {localBin.Length:N0} bytes but the selected ECU model expects a {expectedSize:N0}-byte image.\n\n" +
                    "Direct Write needs a file that matches the model exactly.",
                    "Direct Write", PromptSeverity.Warning);
                return;
            }

            // The only change Direct Write may make to the file is the checksum,
            // and only when the operator has confirmed it.
            var decision = await CheckDirectWriteChecksumAsync(localBin, localModelId, Path.GetFileName(localPath));
            // Null means the operator cancelled at the checksum step.
            if (decision is null) return;
            if (decision.Value.Correct)
            {
                // Stamp a copy, so the checksum fix never touches the array that was read and
                // inspected; the confirmation text and the write both use the stamped copy.
                localBin = (byte[])localBin.Clone();
                YamahaBinChecksum.Stamp(
                    localBin, decision.Value.Inspection.ChecksumType!.Value);
            }

            if (!_prompt.Confirm(
                    "You are about to write this file verbatim to the connected ECU:\n\n" +
                    $"{Path.GetFileName(localPath)}  ({localBin.Length:N0} bytes)\n\n" +
                    "⚠ Direct Write does not validate the file's contents — no catalogue or identity checks. " +
                    "Flashing an incorrect or invalid bin file can permanently damage the ECU. " +
                    "Make sure the file is the correct image for this unit.\n\n" +
                    $"{DirectWriteChecksumLine(decision.Value)}\n\n" +
                    "After writing, the ECU is read back and verified byte-for-byte against this file.\n\n" +
                    "Continue?",
                    "Confirm Direct Write", PromptSeverity.Warning))
            {
                return;
            }

            if (await ExecuteFlashWithProgressAsync(async (progress, ct) =>
                    await _flashService.DirectWriteLocalAsync(localBin, localModelId,
                        _deviceSvc.ProgrammerDeviceId, progress, ct),
                    "Cannot Flash"))
            {
                _prompt.Inform("Direct Write complete.\nWrote: " + Path.GetFileName(localPath), "Success");
            }
            return;
        }
        // With neither a local file nor a catalogue bin chosen, nothing is done.
        if (dw.SelectedBinFileId is null) return;

        // Downloaded file from the catalogue: fetch the bin for its checksum first,
        // then commit the direct write and write it.
        var catalogueModelId = dw.EcuModelId ?? resolution?.EcuModelId;
        // Any download or checksum problem does not stop the write on its own. Without the bin or
        // a model id, the operator is asked to go ahead unchecked, and declining returns null.
        var catalogueBin = await TryDownloadForChecksumAsync(dw.SelectedBinFileId.Value, resolution?.Ecu?.LicenceKey);
        var catalogueChecksum = (catalogueBin is not null && catalogueModelId is not null)
            ? await CheckDirectWriteChecksumAsync(catalogueBin, catalogueModelId.Value, "this tune file")
            : AskWhenChecksumUnchecked();
        if (catalogueChecksum is null) return;

        if (await ExecuteFlashWithProgressAsync(async (progress, ct) =>
        {
            // The server records the direct-write commit before the bin is written.
            var http = _httpFactory.CreateClient("melvario-api");
            var gate = "api/v1/flash/direct-write-commit";
            // The commit must succeed before anything is written. A failed status or an
            // unsuccessful body throws here, which ends the delegate before WriteAsync runs, so a
            // rejected commit never reaches the ECU.
            using var committed = await http.PostAsJsonAsync(gate,
                new DirectWriteCommitRequest(_deviceSvc.ProgrammerDeviceId, dw.SelectedBinFileId, null), ct);
            if (!committed.IsSuccessStatusCode)
                throw new FlashServiceException(await ApiErrorReader.MessageAsync(committed,
                    $"The server rejected the direct write ({(int)committed.StatusCode})."));
            var commit = await committed.Content.ReadFromJsonAsync<DirectWriteCommitResponse>(ct);
            if (commit is null || !commit.Success)
                throw new FlashServiceException(commit?.Message ?? "Direct write was rejected by the server.");

            // With no resolved ECU record, a fresh random Guid fills the key and Guid.Empty stands
            // in for a missing programmer id. The bin id is non-null here because of the early
            // return above.
            var writeRequest = new WriteEcuRequest(
                resolution?.Ecu?.LicenceKey ?? Guid.NewGuid(),
                dw.SelectedBinFileId!.Value,
                _deviceSvc.ProgrammerDeviceId ?? Guid.Empty,
                NominatedOwnerAccountId: null,
                Operation: FlashOperation.DirectWrite,
                ChecksumType: catalogueChecksum.Value.Inspection.ChecksumType ?? resolution?.ChecksumType,
                InlineCustomerToken: null,
                StockBinFileId: null,
                AlnovexKeyHex: null,
                Acknowledgements: null,
                MelvarioBaseId: null,
                CorrectChecksum: catalogueChecksum.Value.Correct);

            await _flashService.WriteAsync(writeRequest, progress, ct);
        }, "Cannot Flash"))
        {
            _prompt.Inform("Direct Write complete.", "Success");
        }
    }

    /// <summary>
    /// Warns when a live MELVARIO record points at the ECU being written. Returns true to
    /// proceed.
    /// </summary>
    private bool ConfirmDirectWriteOverLiveRecord(EcuSummaryDto live)
    {
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(live.OwnerName)) details.Add($"owner: {live.OwnerName}");
        if (!string.IsNullOrWhiteSpace(live.InstalledTune)) details.Add($"tune: {live.InstalledTune}");

        return _prompt.Confirm(
            "This ECU has a live MELVARIO record" +
            (details.Count == 0 ? "" : $" ({string.Join(", ", details)})") + ".\n\n" +
            "Direct Write writes the file exactly as it is. That blanks the licence key on the ECU and leaves " +
            "the record with no unit to match it, so the next New Flash on this ECU issues a second licence key " +
            "and takes a second credit.\n\n" +
            "To change the tune on a licensed ECU, use Reflash instead: it keeps the licence key and the record.\n\n" +
            "Continue with Direct Write anyway?",
            "Direct Write Over a Licensed ECU", PromptSeverity.Warning);
    }

    /// <summary>
    /// Declining returns null, which callers treat as cancel. Accepting returns a decision with
    /// Correct false, so the file is written unchanged and the line reads as not checked.
    /// </summary>
    private DirectWriteChecksumDecision? AskWhenChecksumUnchecked()
    {
        return _prompt.Confirm(
                "The file's checksum could not be checked against this ECU model: no checksum type is " +
                "recorded for the model, or the file could not be read for the check.\n\n" +
                "It will be written as it is. Continue?",
                "Checksum Not Checked", PromptSeverity.Warning)
            ? new DirectWriteChecksumDecision(new DirectWriteChecksum(false, null, null, null), false)
            : null;
    }

    /// <summary>
    /// Correct true comes first, so a corrected checksum is reported that way whatever the
    /// inspection found. The three bools make the switch exhaustive.
    /// </summary>
    private static string DirectWriteChecksumLine(DirectWriteChecksumDecision d) => (d.Correct, d.Inspection.Checkable, d.Inspection.Mismatch) switch
    {
        (true, _, _) => "Checksum: corrected for this ECU model. Nothing else in the file is changed.",
        (false, true, false) => "Checksum: matches this ECU model.",
        (false, true, true) => "Checksum: written as it is, which does not match this ECU model.",
        (false, false, _) => "Checksum: not checked."
    };

    /// <summary>
    /// Every failure, whether an exception or a non-success status, becomes null so the caller can
    /// fall back to asking. A missing licence key is sent as Guid.Empty in the query.
    /// </summary>
    private async Task<byte[]?> TryDownloadForChecksumAsync(Guid binFileId, Guid? licenceKey)
    {
        try
        {
            var http = _httpFactory.CreateClient("melvario-api");
            using var resp = await http.GetAsync($"api/v1/bin-files/{binFileId}/download?licenceKey={licenceKey ?? Guid.Empty}");
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception) { return null; }
    }

    [RelayCommand(CanExecute = nameof(CanUpdateFirmware))]
    private async Task UpdateFirmwareAsync()
    {
        if (_firmwareFlow is null)
        {
            _prompt.Inform("Firmware update is unavailable in this build.", "Update Firmware", PromptSeverity.Warning);
            return;
        }

        await _firmwareFlow.CheckAndOfferAsync();

        // The command gates on _detection state, which the update has now changed.
        NotifyDeviceDependentCommands();
    }

    // ── Help menu ────────────────────────────────────────────
    //
    // User Guides and Release Notes are pages on the website; About and the
    // Licence Agreement are native dialogs.
    //
    // The page URLs can be overridden in configuration (Help:*).

    [RelayCommand]
    private void OpenUserGuides() => _dialogs.OpenExternalUrl(WebsiteUrl("UserGuidesUrl", "user-guides"));

    [RelayCommand]
    private void OpenEula() => _dialogs.ShowLicenceAgreement();

    [RelayCommand]
    private void OpenAbout() => _dialogs.ShowAbout();

    [RelayCommand]
    private void OpenReleaseNotes() => _dialogs.OpenExternalUrl(WebsiteUrl("ReleaseNotesUrl", "release-notes"));

    private string WebsiteUrl(string key, string page)
    {
        // Reads Help:UserGuidesUrl or Help:ReleaseNotesUrl. A blank value falls back to the
        // default site plus the page.
        var configured = _config[$"Help:{key}"];
        return string.IsNullOrWhiteSpace(configured)
            ? "https://www.talbetro.example/melvario/" + page
            : configured;
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        var url = _config["Updates:LatestVersionUrl"];
        // ToString(3) keeps major.minor.build and drops the revision. When there is no version,
        // "0.0.0" is used, so any parseable feed value looks newer.
        var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        if (string.IsNullOrWhiteSpace(url))
        {
            _prompt.Inform(
                $"You are running MELVARIO {current}. This version does not check for updates.\n\n" +
                "See the Release Notes page for the latest version.",
                "Check for Updates");
            return;
        }

        try
        {
            // A dedicated client with a short timeout, so an unreachable update
            // service is reported quickly.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var latest = (await http.GetStringAsync(url)).Trim();

            if (IsNewerVersion(latest, current))
            {
                if (_prompt.Confirm(
                        $"A newer version is available: {latest} (you are running {current}).\n\n" +
                        "Open the download page?",
                        "Update Available", PromptSeverity.Info))
                {
                    // An empty DownloadUrl falls back to the release-notes page, which itself may
                    // be overridden.
                    _dialogs.OpenExternalUrl(string.IsNullOrEmpty(_config["Updates:DownloadUrl"])
                        ? WebsiteUrl("ReleaseNotesUrl", "release-notes")
                        : _config["Updates:DownloadUrl"]!);
                }
            }
            else
            {
                _prompt.Inform($"You are up to date. MELVARIO {current} is the latest version.", "Check for Updates");
            }
        }
        catch (Exception ex)
        {
            _prompt.Inform($"Could not check for updates.\n\n{ex.Message}", "Check for Updates", PromptSeverity.Warning);
        }
    }

    // ── Comparison ────────────────────────────────────────────

    /// <summary>
    /// Is <paramref name="latest"/> a higher version than <paramref name="current"/>?
    /// Versions are parsed rather than compared as strings ("0.10.0" is newer than "0.9.0").
    /// Anything unparseable is "not newer".
    /// </summary>
    internal static bool IsNewerVersion(string latest, string current)
        => Version.TryParse(latest?.Trim(), out var l)
            && Version.TryParse(current?.Trim(), out var c)
            && l > c;

    private bool CanExit() => NoOperationRunning;

    [RelayCommand(CanExecute = nameof(CanExit))]
    private void Exit()
    {
        // CanExit already gates on NoOperationRunning, and this check still decides whether
        // shutdown happens.
        if (ConfirmSafeToShutDown())
            _ui.Shutdown();
    }

    /// <summary>
    /// True only when it is safe to shut down — no ECU flash/read/convert operation is
    /// running. Otherwise it explains why and declines. Every shutdown route must go
    /// through this, not just the File ▸ Exit command.
    /// </summary>
    public bool ConfirmSafeToShutDown()
    {
        // Only an active flash state blocks shutdown.
        if (!_flashState.IsActive) return true;

        _prompt.Inform(
            "An ECU operation is in progress — the application cannot exit until it finishes.\n\n" +
            "Closing now could leave the ECU part-written. Wait for the operation to complete " +
            "(or cancel it from its own dialog where offered), then exit.",
            "ECU operation in progress", PromptSeverity.Warning);
        return false;
    }

    // ── Nomination ────────────────────────────────────────────
    // The prompt itself lives in a window service, so this view model does not
    // reference WPF windows.

    private bool OpenNomination()
    {
        var resp = _nominationUi.PromptNomination();
        if (resp is null) return false;

        SetNominationFromResponse(resp);
        return true;
    }

    /// <summary>Apply a nominate response to the nomination state (VM + combined view).</summary>
    private void SetNominationFromResponse(NominateOwnerResponse resp)
    {
        _nomineeAccountId    = resp.AccountId;
        _nomineeEmail        = resp.Email;
        _nomineeName         = resp.DisplayName;
        _inlineCustomerToken = resp.InlineCustomerToken;

        // An inline (not-yet-registered) customer has no account to resolve into a
        // name later. Keep the names now.
        if (resp.InlineCustomerToken is not null)
        {
            // Split into at most two parts. "First Middle Last" gives first "First" and last
            // "Middle Last". A one-word name gives a null last name, and a null display name gives
            // "" and null.
            var parts     = (resp.DisplayName ?? string.Empty).Split(' ', 2);
            _inlineFirstName = parts[0];
            _inlineLastName  = parts.Length > 1 ? parts[1] : null;
        }
        else
        {
            // A registered account clears any names left from an earlier inline nomination.
            _inlineFirstName = null;
            _inlineLastName  = null;
        }

        // The nomination fields are all set before the flag and the pushes below, so every
        // consumer sees a complete nomination.
        _nominationSet       = true;

        PushNominationToDetection();
        RefreshOnBehalfOf();
        WriteEcuVm?.UpdateNomination(BuildNominationUpdate());

        // The re-resolve is fire-and-forget and runs only once an ECU has been resolved. Before
        // detection there is nothing to refresh.
        if (_detection.Resolution is not null)
            _ = RefreshResolutionForNominationAsync();
    }

    /// <summary>
    /// Re-runs the resolve so a just-entered nomination takes effect immediately on an
    /// already detected ECU, then refreshes the button states.
    /// </summary>
    private async Task RefreshResolutionForNominationAsync()
    {
        await _detection.RefreshResolutionForNominationAsync();
        NotifyDetectionDependentCommands();
    }

    /// <summary>
    /// A verified write has made the ECU its record: refresh it, promote the
    /// nomination where the customer can now be found, then clear the detection.
    /// </summary>
    private async Task CompleteVerifiedWriteAsync(Guid licenceKey)
    {
        // The refresh must come before ClearDetection, because promotion reads
        // _detection.Resolution.
        await RefreshAndPromoteNominationAsync(licenceKey);
        ClearDetection();
    }

    /// <summary>
    /// Refreshes the ECU's recorded owner and, when this adoption named a customer who
    /// has since registered, names them from then on.
    /// </summary>
    private async Task RefreshAndPromoteNominationAsync(Guid licenceKey)
    {
        await _detection.RefreshResolutionAsync(licenceKey);

        // When no promotion applies, the detection state and command states stay as the refresh
        // left them.
        if (!TryPromoteInlineNomination(_detection.Resolution?.Ecu))
            return;

        PushNominationToDetection();
        RefreshOnBehalfOf();
        NotifyDetectionDependentCommands();
    }

    /// <summary>
    /// Should an adoption that named a customer be re-stated as "on behalf of them",
    /// now that they can be found? Not when the ECU's owner is the operator's own account.
    /// </summary>
    internal static bool ShouldPromoteInlineNomination(
        string? inlineCustomerToken, Guid? operatorAccountId, Guid? ecuOwnerAccountId)
        => inlineCustomerToken is not null
            && ecuOwnerAccountId is not null
            && operatorAccountId is not null
            && ecuOwnerAccountId != operatorAccountId;
}
