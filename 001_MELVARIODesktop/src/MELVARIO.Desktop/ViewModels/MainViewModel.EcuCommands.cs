using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Domain.Services;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── Stock-write summary + post-write refresh (shared by Flash/Return to Stock) ──
    /// <summary>Shows the structured post-write summary after a stock write (a verify failure is summarised as a
    /// failed write), offers the service email when the unit belongs to another account, then applies the
    /// post-summary action to the detection panel and refreshes My ECUs. Any other flash-service rejection or error
    /// is shown as a message and nothing else continues.</summary>
    private async Task ShowStockWriteSummaryAsync(Exception? outcome, EcuSummaryDto ecu, bool isReturnToStock)
    {
        // Persistence is server-side: an unconfirmed write's outcome may already be resolved.
        if (outcome is FlashConfirmFailedException confirmFailed)
        {
            // When the confirm cannot be recovered, the panel is cleared and My ECUs refreshed
            // with no summary. When it is recovered, the write counts as a success.
            if (await FlashOutcome.RecoverConfirmAsync(confirmFailed, _flashService, _prompt) is null)
            {
                ClearDetection();
                if (IsMyEcusTab) await MyEcusVm.RefreshCommand.ExecuteAsync(null);
                return;
            }
            outcome = null;
        }

        // A cancel ends silently.
        if (outcome is OperationCanceledException) return;
        // Only a success or a verify failure reaches the summary, and a verify failure is
        // summarised as a failed write.
        if (outcome is not null && outcome is not EcuVerifyFailedException)
        {
            // A flash-service rejection is shown verbatim.
            if (outcome is FlashServiceException rejected)
            {
                _prompt.Inform(rejected.Message, "Cannot Flash", PromptSeverity.Warning);
                return;
            }
            _prompt.Inform($"The operation could not be completed.\n\n{outcome.Message}", "Error", PromptSeverity.Error);
            return;
        }

        var success = outcome is null;
        var summary = BuildStockWriteSummary(isReturnToStock, success, ecu.LicencedGroups);
        // The service email is offered only after a successful write, and only when the operator
        // is known and does not own the unit.
        var askService = success && _operatorAccountId is { } opId && ecu.OwnerAccountId != opId;
        if (_stockUi.ShowStockWriteSummary(new StockWriteSummary(summary.FlashOk, summary.VerifyOk, summary.Outcome, summary.InstalledTune, summary.EcuStatus, summary.Coverage, summary.Recovery, askService)))
            await ConfirmAndSendServiceEmailAsync(ecu.LicenceKey, ecu.EcuModel, ecu.OwnerName, "Stock");

        switch (StockWritePostSummaryAction(success, isReturnToStock))
        {
            case PostSummaryAction.ClearPanel:
                ClearDetection();
                break;
            case PostSummaryAction.RefreshFromServer:
                await _detection.RefreshResolutionAsync(ecu.LicenceKey);
                break;
            case PostSummaryAction.PhysicalRedetect:
                await RefreshDetectedEcuAsync();
                break;
        }
        if (IsMyEcusTab) await MyEcusVm.RefreshCommand.ExecuteAsync(null);
    }

    /// <summary>What a write result does to the detection panel after the shared summary is shown.</summary>
    internal enum PostSummaryAction
    {
        ClearPanel,
        /// <summary>Re-resolve the row from the server and rebuild the panel.</summary>
        RefreshFromServer,
        /// <summary>Physically re-detect the still-connected ECU to reflect the tune just written.</summary>
        PhysicalRedetect,
    }

    /// <summary>Flash to Stock and Return to Stock both clear the panel, whether or not the write succeeded.</summary>
    internal static PostSummaryAction StockWritePostSummaryAction(bool success, bool isReturnToStock) =>
        success ? PostSummaryAction.ClearPanel : PostSummaryAction.ClearPanel;

    internal static PostSummaryAction LicensedWritePostSummaryAction(bool verified) =>
        verified ? PostSummaryAction.ClearPanel : PostSummaryAction.ClearPanel;

    private async Task ConfirmAndSendServiceEmailAsync(Guid licenceKey, string? ecuModel, string? ownerName, string? tune)
    {
        // A blank owner name is shown as "the ECU owner".
        var name = string.IsNullOrWhiteSpace(ownerName) ? "the ECU owner" : ownerName;
        if (!_stockUi.ConfirmServiceEmailDetails(name, ecuModel, tune)) return;
        try
        {
            await _ecuService.SendServiceEmailAsync(licenceKey);
            _prompt.Inform("Service email sent to the owner.", "Send Service Email", PromptSeverity.Info);
        }
        catch (Exception ex)
        {
            // Only a warning, because the write itself has already finished.
            _prompt.Inform($"Could not send the service email.\n\n{ex.Message}\n\nYou can retry from My ECUs.", "Send Service Email", PromptSeverity.Warning);
        }
    }

    // ── Flash to Stock ──
    [RelayCommand(CanExecute = nameof(CanFlashToStock))]
    private async Task FlashToStockAsync()
    {
        // The whole operation, including the consent dialog, runs inside the ECU operation scope.
        using var _ = EcuOperationScope();

        var resolution = _detection.Resolution;
        if (resolution?.EcuModelId is not { } ecuModelId || resolution.Ecu is null) return;
        if (_deviceSvc.ProgrammerDeviceId is not { } deviceId) return;
        if (BlockedByMissingChecksum()) return;
        var ecu = resolution.Ecu;
        // The operator confirms before the stock bin is fetched or any check runs.
        if (!_stockUi.ConfirmFlashToStock(ecu.EcuModel, ecu.Engine, ecu.InstalledTune)) return;

        // The flash writes the model's configured stock bin.
        var stockBin = await GetStockBinAsync(ecuModelId, CancellationToken.None);
        if (stockBin is null)
        {
            _prompt.Inform("No stock bin file available for this ECU model.", "Flash to Stock", PromptSeverity.Warning);
            return;
        }

        if (!await StockWriteChecksPassAsync(stockBin.BinFileId, deviceId, ecu.LicenceKey,
                FlashOperation.FlashToStock, "Flash to Stock"))
            return;

        // Checks done; now gather acknowledgements. An admin (or a non-dealer) only gives the plain stock waivers;
        // a dealer goes through the consent concern, and the ownership transfer when one is needed.
        var acks = await CollectFlashToStockConsentAsync(ecu);
        // Null means the dialog was cancelled, the transfer failed, or the transfer went to
        // review. In each case nothing is written.
        if (acks is null) return;

        // The consent transfer (when it ran) refreshed the resolution; re-read so the write targets the right unit.
        ecu = _detection.Resolution?.Ecu ?? ecu;
        // The voltage check comes after every dialog, just before the write starts.
        if (!StockWriteFinalVoltageOk("Flash to Stock")) return;

        SecondDetectResult? second = null;
        Exception? outcome = await RunFlashWithProgressAsync(async (progress, token) =>
        {
            progress.ReportPhase("Confirming the connected ECU...");
            // The same-ECU check takes the first 15% of the progress range. If the verdict is not
            // Same, nothing is written and the outcome stays null.
            second = await GatedConfirmSameEcuAsync(FlashProgress.ForPhase(progress, 0, 15), token);
            if (second.Verdict != SecondDetectVerdict.Same) return;
            await _flashService.FlashToStockAsync(ecu.LicenceKey, stockBin.BinFileId, deviceId,
                resolution.ChecksumType, resolution.MelvarioBaseId, _detection.DetectedEcu?.AlnovexKeyHex,
                acks.Select(a => new WriteAcknowledgement(a.Type, a.Body)).ToList(), progress, token,
                confirmRewrite: detail => Task.FromResult(_stockUi.ConfirmRewriteAfterVerifyFailure(detail)),
                nominatedOwnerAccountId: _nomineeAccountId);
        });
        // A cancel returns before the second-detect result is handled.
        if (outcome is OperationCanceledException) return;

        // Checked before the summary, because a null outcome with a verdict other than Same means
        // nothing was written.
        if (!await HandleStockSecondDetectAsync(second, "Flash to Stock")) return;
        await ShowStockWriteSummaryAsync(outcome, ecu, isReturnToStock: false);
    }

    // ── Return to Stock ──
    [RelayCommand(CanExecute = nameof(CanReturnToStock))]
    private async Task ReturnToStockAsync()
    {
        // Same as Flash to Stock: the whole operation runs inside the ECU operation scope.
        using var _ = EcuOperationScope();

        var resolution = _detection.Resolution;
        if (resolution?.EcuModelId is not { } ecuModelId || resolution.Ecu is null) return;
        if (BlockedByMissingChecksum()) return;
        // A non-admin needs a connected programmer; an admin may go ahead without one.
        if (!IsAdmin && _deviceSvc.ProgrammerDeviceId is null) return;
        // An admin with no programmer sends Guid.Empty as the device id.
        var programmerDeviceId = _deviceSvc.ProgrammerDeviceId ?? Guid.Empty;
        var ecu = resolution.Ecu;
        // Name the row's actual owner wherever it is another account.
        var foreignOwner = ForeignOwnerNameFor(ecu);
        // A null result means the operator declined.
        if (_stockUi.ConfirmReturnToStock(ecu.EcuModel, ecu.Engine, ecu.InstalledTune, foreignOwner) is not { } rtsConfirmationText) return;

        var stockBin = await GetStockBinAsync(ecuModelId, CancellationToken.None);
        if (stockBin is null)
        {
            _prompt.Inform("No stock bin file available for this ECU model.", "Return to Stock", PromptSeverity.Warning);
            return;
        }

        if (!await StockWriteChecksPassAsync(stockBin.BinFileId, programmerDeviceId, ecu.LicenceKey,
                FlashOperation.ReturnToStock, "Return to Stock"))
            return;

        // Checks done; now gather waivers. The confirm-box text is delivered as the first acknowledgement.
        var acks = CollectStockWriteWaivers(ecu.IsSupercharged);
        if (acks is null) return;
        // Inserted at index 0 with the type "rts_confirmation".
        acks.Insert(0, ("rts_confirmation", rtsConfirmationText));
        if (!StockWriteFinalVoltageOk("Return to Stock")) return;

        SecondDetectResult? second = null;
        Exception? outcome = await RunFlashWithProgressAsync(async (progress, token) =>
        {
            progress.ReportPhase("Confirming the connected ECU...");
            second = await GatedConfirmSameEcuAsync(FlashProgress.ForPhase(progress, 0, 15), token);
            if (second.Verdict != SecondDetectVerdict.Same) return;
            await _flashService.ReturnToStockAsync(
                ecu.LicenceKey, stockBin.BinFileId, programmerDeviceId,
                acks.Select(a => new WriteAcknowledgement(a.Type, a.Body)).ToList(),
                progress, token,
                confirmRewrite: detail => Task.FromResult(_stockUi.ConfirmRewriteAfterVerifyFailure(detail)),
                nominatedOwnerAccountId: _nomineeAccountId);
        });
        if (outcome is OperationCanceledException) return;

        if (!await HandleStockSecondDetectAsync(second, "Return to Stock")) return;
        await ShowStockWriteSummaryAsync(outcome, ecu, isReturnToStock: true);
    }

    /// <summary>The name of the row's owner when it is another account, or null when the operator is unknown,
    /// the row is unclaimed, or the operator owns it.</summary>
    internal static string? ForeignOwnerName(Guid? operatorAccountId, Guid ownerAccountId, string? ownerName, string? ownerEmail)
    {
        // Guid.Empty marks an unclaimed row. The returned name falls back from the owner name to
        // the email and then to a generic label.
        if (operatorAccountId is not { } op || ownerAccountId == Guid.Empty || ownerAccountId == op)
            return null;
        return !string.IsNullOrWhiteSpace(ownerName) ? ownerName : !string.IsNullOrWhiteSpace(ownerEmail) ? ownerEmail : "another Talbetro account";
    }

    private string? ForeignOwnerNameFor(EcuSummaryDto ecu) =>
        ForeignOwnerName(_operatorAccountId, ecu.OwnerAccountId, ecu.OwnerName, ecu.OwnerEmail);

    // ── RC Reset ──
    [RelayCommand(CanExecute = nameof(CanPerformRcReset))]
    private async Task PerformRcResetAsync()
    {
        if (_detection.DetectedEcu?.Scc is not { } scc) return;

        // Refuse outright on a model with a different pairing mechanism, naming the model.
        if (!RcResetSupport.IsSupported(scc))
        {
            _prompt.Inform(RcResetOutcome.NotSupported(scc).Message, "Remote-Control Reset", PromptSeverity.Warning);
            return;
        }

        if (!_prompt.Confirm("Perform a Remote-Control Reset on the connected ECU?\n\n"
                        + "The remote control currently paired to the ECU will be cleared, and a new remote control must then be paired.",
                        "Remote-Control Reset", PromptSeverity.Warning))
            return;

        // End runs in the finally block, so the flash state is released even when the reset
        // throws.
        _flashState.Begin();
        RcResetOutcome outcome;
        try
        {
            outcome = await _rcReset.PerformAsync(scc);
        }
        catch (Exception ex)
        {
            // An exception becomes a comms-error outcome, so a message is shown in every case.
            outcome = RcResetOutcome.CommsError(ex.Message);
        }
        finally
        {
            _flashState.End();
        }

        _prompt.Inform(outcome.Message, "Remote-Control Reset",
                       outcome.IsSuccess ? PromptSeverity.Info : PromptSeverity.Warning);
    }

    // ── Transfer In / Transfer Out ────────────────────────────────

    private static Guid? ParseLicenceKeyHex(string? hex)
    {
        // Unreadable or missing hex gives null.
        if (!LicenceKeyCodec.TryFromChipHex(hex, out var g))
            return null;
        return g;
    }

    [RelayCommand(CanExecute = nameof(CanTransferIn))]
    private async Task TransferInAsync()
    {
        // True only for a dealer who is not an admin, and only then can the recipient be changed
        // through the nomination.
        var forceSelfTransfer = IsDealerOrAdmin && !IsAdmin;
        Guid? ecuKey = _detection.Resolution?.Ecu?.LicenceKey;

        var recipient = CurrentTransferRecipient();
        Func<TransferRecipient?>? changeRecipient = forceSelfTransfer
            ? () => OpenNomination() ? CurrentTransferRecipient() : null
            : null;
        var outcome = _dialogs.TransferIn(new TransferInParams(
            recipient.AccountId, recipient.IsSelf ? null : recipient.DisplayName, ecuKey,
            forceSelfTransfer, recipient.IsPendingInline,
            MaterialiseInlineRecipientAsync), changeRecipient);
        if (outcome is null) return;

        _prompt.Inform(outcome.ResultMessage ?? "Transfer request submitted.", "Transfer In", PromptSeverity.Info);
        if (IsMyEcusTab) await MyEcusVm.RefreshCommand.ExecuteAsync(null);
        // The owner on the Write panel is updated only when an ECU was resolved before the dialog.
        if (ecuKey is { } key)
        {
            await _detection.RefreshResolutionAsync(key);
            if (WriteEcuVm is { } vm && _detection.Resolution is { } resolution2)
                vm.UpdateEcuOwner(resolution2.Ecu?.OwnerName, resolution2.Ecu?.OwnerEmail,
                    EcuOwnerIsOperatorFor(resolution2), resolution2.Ecu?.OwnerAccountId);
        }
    }

    private async Task<EcuOwnerSnapshot?> TransferDetectedEcuToNomineeAsync()
    {
        var current = _detection.Resolution?.Ecu;
        if (current is null) return null;

        var key = current.LicenceKey;

        // An inline (typed, never-materialised) customer is resolved to a real account here, at write time only.
        if (_inlineCustomerToken is not null)
        {
            // The typed customer is turned into a real account before any transfer, so the
            // transfer targets a real id. The Write panel is then told about the new nomination.
            if (await MaterialiseInlineRecipientAsync() is null) return null;
            WriteEcuVm?.UpdateNomination(BuildNominationUpdate());
        }

        OwnershipTransferResult result;
        // When the operator owns the unit, it is pushed to the nominee's email. Otherwise it is
        // pulled to the nominee's id.
        if (current.OwnerAccountId == _operatorAccountId)
        {
            if (string.IsNullOrWhiteSpace(_nomineeEmail))
            {
                _prompt.Inform("The nominated account has no email address on file, so the ECU cannot be transferred to it.", "Transfer & Write ECU", PromptSeverity.Warning);
                return null;
            }

            result = await _ownershipTransfer.PushAsync(key, _nomineeEmail, "I confirm this ECU is to be transferred to, and written for, the account above");
        }
        else
        {
            result = await _ownershipTransfer.PullAsync(key, _nomineeAccountId, "I confirm this ECU is to be transferred to, and written for, the account above");
        }

        if (!result.Succeeded)
        {
            _prompt.Inform($"The ECU could not be transferred, so nothing was written.\n\n{result.Error}", "Transfer & Write ECU", PromptSeverity.Warning);
            return null;
        }

        // Re-resolved so the snapshot returned below shows the new owner.
        if (IsMyEcusTab) await MyEcusVm.RefreshCommand.ExecuteAsync(null);
        await _detection.RefreshResolutionAsync(key);

        // A transfer held for review returns null, so the write does not go ahead.
        if (result.PendingReview)
        {
            _prompt.Inform(
                (result.RecipientOverCap ? "The receiving account is at its ECU limit, so the transfer was sent to Talbetro for approval" : "The transfer was sent to Talbetro for approval")
                + " and the ECU was not written. It can be written once the transfer is approved.",
                "Transfer & Write ECU", PromptSeverity.Info);
            return null;
        }

        var ecuEntry = _detection.Resolution?.Ecu;
        return ecuEntry is { }
            ? new EcuOwnerSnapshot(ecuEntry.OwnerAccountId, ecuEntry.OwnerName, ecuEntry.OwnerEmail,
                ecuEntry.OwnerAccountId == _operatorAccountId)
            : null;
    }

    /// <summary>
    /// The dealer's write-consent surface for Flash to Stock: an ownership block (the existing owner, or a transfer
    /// to the nominee before the write), with Change owner / Edit owner / Write ECU available. Honoured
    /// acknowledgements accumulate so a re-prompt never re-asks them. An admin, or a user who is not a dealer, only
    /// gives the plain stock waivers. Null when the write cannot go ahead (cancelled or transfer failed).
    /// </summary>
    private async Task<List<(string Type, string Body)>?> CollectFlashToStockConsentAsync(EcuSummaryDto ecu)
    {
        // An admin, or a user who is not a dealer, gets the plain waivers with no owner block.
        if (!IsDealerOrAdmin || IsAdmin) return CollectStockWriteWaivers(ecu.IsSupercharged);

        // Re-read the live resolution each pass, so the owner block reflects the unit about to be written.
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            var subject = _detection.Resolution?.Ecu ?? ecu;
            var materialisingInline = _inlineCustomerToken is not null;
            // A transfer is needed unless the nominee already owns the unit.
            var transferring = !OwnershipMatch.NomineeOwnsUnit(
                subject.OwnerAccountId, _nomineeAccountId, materialisingInline, _operatorAccountId);
            WriteConsentOwner block = transferring
                ? OwnerBlocks.TransferThenWrite(_nomineeName, _nomineeEmail, materialisingInline)
                : OwnerBlocks.ExistingUnit(subject.OwnerName, subject.OwnerEmail);
            // Supercharged status comes from the ecu passed in, not from the re-read subject.
            var consent = _stockUi.CollectStockWriteConsent(ecu.IsSupercharged, block,
                transferring ? "Transfer & Write ECU" : "Write ECU", accepted);
            switch (consent.Outcome)
            {
                case WriteConsentOutcome.Cancelled:
                    return null;
                case WriteConsentOutcome.Confirmed:
                    // The transfer runs only after Confirmed. A failed transfer, or one held for
                    // review, returns null and nothing is written.
                    if (transferring && await TransferDetectedEcuToNomineeAsync() is null)
                        return null;
                    return consent.Accepted.ToList();
                case WriteConsentOutcome.ChangeOwner:
                    // Only the acknowledgement types are kept; the bodies are dropped.
                    foreach (var (name, _) in consent.Accepted) accepted.Add(name);
                    OpenNomination();
                    continue;
                case WriteConsentOutcome.EditOwner:
                    foreach (var (name, _) in consent.Accepted) accepted.Add(name);
                    await EditInlineCustomerAsync();
                    continue;
            }
        }
    }

    /// <summary>
    /// For an unresolved row: true when the row has no summary or its owner is the operator. For a resolved row:
    /// true when there is no inline customer and the nominee is either unset or the operator.
    /// </summary>
    private bool EcuOwnerIsOperatorFor(ResolveEcuResponse resolution)
    {
        // An unlicensed row is judged by the owner on its record. A licensed row is judged by the
        // current nomination.
        if (resolution.Status != EcuStatus.Licensed)
        {
            return resolution.Ecu is not { } ecu || ecu.OwnerAccountId == _operatorAccountId;
        }

        if (_inlineCustomerToken is not null)
        {
            return false;
        }

        return _nomineeAccountId is null || _nomineeAccountId == _operatorAccountId;
    }

    /// <summary>
    /// The recipient currently named on the page, captured for Transfer In. A self-transfer is
    /// <c>IsSelf</c> with no id; a typed or picked account is not.
    /// </summary>
    private TransferRecipient CurrentTransferRecipient()
    {
        // Self means there is no inline customer and the nominee is either unset or the operator.
        var isSelf = _inlineCustomerToken is null && (_nomineeAccountId is null || _nomineeAccountId == _operatorAccountId);
        var label = AccountPanelViewModel.ComputeNomineeLabel(
            isSelf, _inlineCustomerToken is not null, _nomineeName, _nomineeEmail);

        return new TransferRecipient(AccountId: isSelf ? null : _nomineeAccountId, DisplayName: label,
            IsSelf: isSelf, IsPendingInline: _inlineCustomerToken is not null);
    }

    // A typed customer is a deferred account: its real account is created only here, at Transfer In commit /
    // write confirm. The id is cached back as the nominee, so the remaining flow treats the customer as a real
    // selected account.
    private async Task<Guid?> MaterialiseInlineRecipientAsync()
    {
        // With no inline customer there is nothing to create, so the current nominee id is
        // returned, which may be null.
        if (_inlineCustomerToken is null) return _nomineeAccountId;

        // The last name is optional. The email and first name are required.
        if (string.IsNullOrWhiteSpace(_nomineeEmail) || string.IsNullOrWhiteSpace(_inlineFirstName))
        {
            _prompt.Inform("The customer's name and email are incomplete.\n\nSet them from the Account panel.", "Transfer In", PromptSeverity.Warning);
            return null;
        }

        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            var response = await client.PostAsJsonAsync("api/v1/accounts/dealer/create-customer-account",
                new CreateInlineCustomerRequest(_nomineeEmail, _inlineFirstName, _inlineLastName));
            if (!response.IsSuccessStatusCode)
            {
                // The server's message is preferred, with the numeric status code as the fallback.
                _prompt.Inform(await ApiErrorReader.MessageAsync(response, $"Could not create the customer account.\n\n{(int)response.StatusCode}"),
                    "Transfer In", PromptSeverity.Warning);
                return null;
            }

            var created = await response.Content.ReadFromJsonAsync<DealerCustomerDto>();
            _nomineeAccountId = created!.AccountId;
            _nomineeEmail = created.Email;
            // The typed name is kept if the server returns a blank display name.
            _nomineeName = string.IsNullOrWhiteSpace(created.DisplayName) ? _nomineeName : created.DisplayName;
            // The inline state is cleared so a second call does not create the account again.
            _inlineCustomerToken = null;
            _inlineFirstName = null;
            _inlineLastName = null;
            PushNominationToDetection();
            RefreshOnBehalfOf();
            NotifyDetectionDependentCommands();
            return created.AccountId;
        }
        catch (Exception ex)
        {
            _prompt.Inform($"Could not create the customer account.\n\n{ex.Message}", "Transfer In", PromptSeverity.Error);
            return null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanTransferOut))]
    private async Task TransferOutAsync()
    {
        var ecu = _detection.Resolution?.Ecu;
        if (ecu is null) return;

        var outcome = _dialogs.TransferOut(ecu.LicenceKey, ecu.EcuModel, ecu.Engine);
        if (outcome is null) return;

        _prompt.Inform(outcome.ResultMessage ?? "Transfer submitted.", "Transfer Out", PromptSeverity.Info);
        // Whether the transfer is pending review is passed on to the post-transfer refresh.
        await AfterTransferOutAsync(ecu.LicenceKey, outcome.IsPendingReview);
    }
}
