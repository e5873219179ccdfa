using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Install;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A null ECU passes null for all three owner fields; ShouldPromoteInlineNomination alone
    /// decides whether that still counts as an adoption.
    /// </summary>
    internal bool TryPromoteInlineNomination(MELVARIO.Shared.Dtos.Ecu.EcuSummaryDto? ecu)
        => TryAdoptInlineOwner(ecu?.OwnerAccountId, ecu?.OwnerName, ecu?.OwnerEmail);

    // When an inline customer was nominated and the ECU holder resolves to an
    // account, that account becomes the nominee (name and email are kept when the
    // holder carries none) and the inline customer details are cleared. Returns
    // whether the adoption happened.
    private bool TryAdoptInlineOwner(Guid? ownerAccountId, string? ownerName, string? ownerEmail)
    {
        if (!ShouldPromoteInlineNomination(_inlineCustomerToken, _operatorAccountId, ownerAccountId))
        {
            return false;
        }

        _nomineeAccountId = ownerAccountId;
        // A blank holder name or email keeps the nominee's current value. AdoptCommittedOwner
        // passes null for both, so the name and email from the inline nomination survive.
        _nomineeName = string.IsNullOrWhiteSpace(ownerName) ? _nomineeName : ownerName;
        _nomineeEmail = string.IsNullOrWhiteSpace(ownerEmail) ? _nomineeEmail : ownerEmail;
        // Clearing the token moves the session from the inline state to the account state. Both
        // the banner label and detection's inline flag are derived from it.
        _inlineCustomerToken = null;
        _inlineFirstName = null;
        _inlineLastName = null;
        return true;
    }

    // Re-point the desktop at the adopted account: push the new nominee to
    // detection, refresh the on-behalf-of banner and re-evaluate the action
    // commands. No-op unless the adoption happened.
    internal void AdoptCommittedOwner(Guid ownerAccountId)
    {
        if (!TryAdoptInlineOwner(ownerAccountId, null, null))
        {
            return;
        }

        // This must run after the adoption so detection receives the new account id and an inline
        // flag of false.
        PushNominationToDetection();
        RefreshOnBehalfOf();
        NotifyDetectionDependentCommands();
    }

    internal Guid? OperatorAccountIdForTest
    {
        get => _operatorAccountId;
        set => _operatorAccountId = value;
    }

    private void RefreshOnBehalfOf()
    {
        // The banner is shown to dealers but never to admins.
        AccountPanel.ShowOnBehalfOf = IsDealerOrAdmin && !IsAdmin;

        // "Nothing nominated - doing this yourself" is an explicit state: no inline
        // customer, and either no nominee at all or the operator nominated themselves.
        // An inline-nominated session reads "On behalf of ...".
        var selfServeNothingNominated = _inlineCustomerToken is null
            && (_nomineeAccountId is null || _nomineeAccountId == _operatorAccountId);
        AccountPanel.OnBehalfOfLabel = AccountPanelViewModel.ComputeNomineeLabel(
            selfServeNothingNominated, _inlineCustomerToken is not null,
            _nomineeName, _nomineeEmail);
    }

    // The current nominee as a result item, for handing back to a funnel
    // that may not know it yet.
    private OwnerNominationUpdate BuildNominationUpdate() => new(
        _nomineeAccountId,
        _nomineeName ?? string.Empty,
        _nomineeEmail ?? string.Empty,
        _inlineCustomerToken,
        _inlineCustomerToken is not null,
        _inlineCustomerToken is null
            && _nomineeAccountId == _operatorAccountId);

    private async Task<OwnerNominationUpdate?> EditInlineCustomerAsync()
    {
        // Correct first name / last name / email of an inline-nominated
        // customer in place.
        var edit = _dialogs.EditCustomer(_inlineFirstName, _inlineLastName, _nomineeEmail);
        if (edit is null)
        {
            return null; // Cancel
        }

        try
        {
            // A blank last name is sent as null rather than as empty or whitespace text.
            var response = await _ecuService.NominateOwnerAsync(new NominateOwnerRequest(
                "inline",
                null,
                edit.Email,
                edit.FirstName,
                string.IsNullOrWhiteSpace(edit.LastName) ? null : edit.LastName));
            // The local nominee state is overwritten from the response first, so the update below
            // carries the server's values, not the dialog's.
            SetNominationFromResponse(response);

            // Hand the corrected nominee back to the funnel too.
            return BuildNominationUpdate();
        }
        catch (Exception ex)
        {
            _prompt.Inform($"Couldn't update the customer details.\n\n{ex.Message}", "Error", PromptSeverity.Error);
            // A failure returns null just like Cancel, so the caller cannot tell the two apart.
            // The previous nomination stays in place.
            return null;
        }
    }

    private void PushNominationToDetection()
    {
        _detection.SetNomination(_nomineeAccountId);
        // Tell detection whether the nominee is an inline customer.
        _detection.SetNomineeIsInline(_inlineCustomerToken is not null);
    }

    public void SetNomination(Guid? accountId, string? email, string? name)
    {
        // Only the inline token is cleared here; the stored inline first and last names are left
        // as they were.
        _nomineeAccountId = accountId;
        _nomineeEmail = email;
        _nomineeName = name;
        _inlineCustomerToken = null;
        _nominationSet = true;
        RefreshOnBehalfOf();
    }

    // Registers this install with the API. An account over its computer limit is
    // signed out and shown the install-limit dialog; if the limit can't be verified
    // the user is warned and may continue. Admins are never checked.
    private async Task<bool> TryRegisterInstallAsync(CancellationToken ct = default)
    {
        if (IsAdmin)
        {
            // Admins skip the install call entirely, so no network request is made.
            return true;
        }

        var http = _httpFactory.CreateClient("melvario-api");
        try
        {
            var request = new DesktopLoginRequest(_installId.InstallUid, _installId.HostName);
            var response = await http.PostAsJsonAsync("api/v1/install/login", request, ct);
            if (response.IsSuccessStatusCode)
            {
                var login = await response.Content.ReadFromJsonAsync<DesktopLoginResponse>(ct);
                // A null body is treated as allowed. Only an explicit Allowed = false signs the
                // user out.
                if (login is not null && !login.Allowed)
                {
                    await _auth.SignOutAsync();
                    AccountPanel.Name = string.Empty;
                    AccountPanel.Email = string.Empty;
                    AccountPanel.TierLabel = string.Empty;
                    SignedInText = "Not signed in";
                    IsAdmin = false;
                    IsNotAdmin = true;
                    IsDealerOrAdmin = false;
                    _isDiy = false;
                    _nominationSet = false;
                    RefreshOnBehalfOf();
                    ShowInstallLimitDialog();
                    // This is the only path that returns false.
                    return false;
                }

                return true;
            }
        }
        catch (Exception)
        {
            // Falls through to the warning below.
        }

        // This is reached both on an exception and on a non-success status code. In both cases
        // sign-in continues.
        _prompt.Inform(
            "Couldn't verify the installation limit: the server was unreachable. You can continue, but if your account is over its computer limit some actions may be blocked until you de-register a computer from the portal.",
            "Installation limit not verified",
            PromptSeverity.Warning);
        return true;
    }

    internal void ShowInstallLimitDialog()
    {
        _dialogs.ShowInstallLimit(_installId.HostName);
    }

    private bool Confirm(string message, string title) => _prompt.Confirm(message, title);

    /// <summary>
    /// Any new command whose CanExecute reads the device state must be added here. Detection-gated
    /// commands also belong in NotifyDetectionDependentCommands.
    /// </summary>
    private void NotifyDeviceDependentCommands()
    {
        DetectEcuCommand.NotifyCanExecuteChanged();
        IdentifyEcuCommand.NotifyCanExecuteChanged();
        DirectWriteCommand.NotifyCanExecuteChanged();
        UpdateFirmwareCommand.NotifyCanExecuteChanged();
        ReadAndSubmitCommand.NotifyCanExecuteChanged();
        SubmitUnknownEcuCommand.NotifyCanExecuteChanged();
        WriteEcuCommand.NotifyCanExecuteChanged();
        FlashToStockCommand.NotifyCanExecuteChanged();
        ReturnToStockCommand.NotifyCanExecuteChanged();
        VerifyEcuCommand.NotifyCanExecuteChanged();
        PerformRcResetCommand.NotifyCanExecuteChanged();
    }

    private void NotifySessionDependentCommands()
    {
        LogoutCommand.NotifyCanExecuteChanged();
        ExitCommand.NotifyCanExecuteChanged();
    }

    // Called when the detection state changes: re-evaluates the detection-gated actions.
    private void NotifyDetectionDependentCommands()
    {
        WriteEcuCommand.NotifyCanExecuteChanged();
        FlashToStockCommand.NotifyCanExecuteChanged();
        ReturnToStockCommand.NotifyCanExecuteChanged();
        VerifyEcuCommand.NotifyCanExecuteChanged();
        TransferInCommand.NotifyCanExecuteChanged();
        TransferOutCommand.NotifyCanExecuteChanged();
        ReadAndSubmitCommand.NotifyCanExecuteChanged();
        SubmitUnknownEcuCommand.NotifyCanExecuteChanged();
        DirectWriteCommand.NotifyCanExecuteChanged();
        PerformRcResetCommand.NotifyCanExecuteChanged();
        IdentifyEcuCommand.NotifyCanExecuteChanged();
        SendFlashLogCommand.NotifyCanExecuteChanged();
    }

    private void ReturnToStockFromMyEcus()
    {
        ReturnToStockAsync();
    }

    // My ECUs Transfer Out: open the modal pre-filled with the ECU and its engine.
    // On a result, show its message and refresh after the transfer.

    private void OpenTransferOutFromMyEcus(Guid licenceKey, string ecuModel, string engine)
    {
        var result = _dialogs.TransferOut(licenceKey, ecuModel, engine);
        if (result is not null)
        {
            _prompt.Inform(result.ResultMessage ?? "Transfer submitted.", "Transfer Out", PromptSeverity.Info);
            _ = AfterTransferOutAsync(licenceKey, result.IsPendingReview);
        }
    }

    /// <summary>
    /// Central catch-and-display for a panel-wiring action: a flash refusal is shown
    /// as a warning under <paramref name="blockedTitle"/>, a verify failure as a
    /// do-not-start-engine error, and anything else as a generic error.
    /// </summary>
    private async Task ExecuteFlashAsync(
        Func<CancellationToken, Task> operation,
        string blockedTitle = "Cannot Flash")
    {
        try
        {
            // CancellationToken.None means nothing outside the operation itself can cancel it.
            await operation(CancellationToken.None);
        }
        catch (FlashServiceException flashEx)
        {
            _prompt.Inform(flashEx.Message, blockedTitle, PromptSeverity.Warning);
        }
        catch (EcuVerifyFailedException verifyEx)
        {
            _prompt.Inform(verifyEx.Message, "Verify Failed. Do Not Start Engine", PromptSeverity.Error);
        }
        catch (Exception ex)
        {
            _prompt.Inform($"The operation could not be completed.\n\n{ex.Message}", "Error", PromptSeverity.Error);
        }
    }

    /// <summary>
    /// Runs a flash operation under the cancellable progress dialog. The byte total
    /// comes from the live detection (512 KB when unknown). Returns the terminal
    /// outcome: null = completed, the exception otherwise.
    /// </summary>
    private Task<Exception?> RunFlashWithProgressAsync(
        Func<IProgress<int>, CancellationToken, Task> operation)
    {
        // 0x80000 is 524,288 bytes, the total used when no detection resolution exists.
        return _stockUi.RunWithProgress(
            _detection.Resolution?.BinSizeBytes ?? 0x80000, operation);
    }

    /// <summary>
    /// Runs a READ operation under its own cancellable dialog, separate from
    /// <see cref="RunFlashWithProgressAsync"/>. The outcome is displayed here with the
    /// same taxonomy as the flash path; returns whether the read completed.
    /// </summary>
    private async Task<bool> ExecuteReadWithProgressAsync(
        Func<IProgress<int>, CancellationToken, Task> operation,
        string blockedTitle = "Cannot Read")
    {
        var failure = await _stockUi.RunReadWithProgress(operation);
        return ReportOperationOutcome(failure, blockedTitle);
    }

    private async Task<bool> ExecuteFlashWithProgressAsync(
        Func<IProgress<int>, CancellationToken, Task> operation,
        string blockedTitle = "Cannot Flash")
    {
        var failure = await RunFlashWithProgressAsync(operation);
        return ReportOperationOutcome(failure, blockedTitle);
    }

    // Shared by the flash and read dialogs so every panel operation gets the same taxonomy.
    private bool ReportOperationOutcome(Exception? failure, string blockedTitle)
    {
        switch (failure)
        {
            case null:
                return true;
            // This also matches TaskCanceledException, because it derives from
            // OperationCanceledException.
            case OperationCanceledException:
                return false; // operator Cancel: no error box.
            case FlashServiceException flashEx:
                _prompt.Inform(flashEx.Message, blockedTitle, PromptSeverity.Warning);
                return false;
            case EcuVerifyFailedException verifyEx:
                _prompt.Inform(verifyEx.Message, "Verify Failed. Do Not Start Engine", PromptSeverity.Error);
                return false;
            default:
                _prompt.Inform($"The operation could not be completed.\n\n{failure.Message}", "Error", PromptSeverity.Error);
                return false;
        }
    }

    private async Task<MELVARIO.Shared.Dtos.ReferenceData.TunePickerItemDto?> GetStockBinAsync(Guid ecuModelId, CancellationToken ct = default)
    {
        // The model's stock tune; if several match, take the first.
        var tunes = await _ecuService.GetTunesForModelAsync(ecuModelId, ct);
        // Returns null when the model has no stock tune, so callers must handle a missing stock
        // bin.
        return tunes.FirstOrDefault(t => t.IsStock);
    }

    /// <summary>
    /// Runs the standard stock-write waiver prompts and collects the typed
    /// reasons as <c>(category, note)</c> pairs. Thin delegate to the stock UI coordinator.
    /// </summary>
    private List<(string Type, string Body)>? CollectStockWriteWaivers(bool currentTuneIsSupercharged)
        => _stockUi.CollectStockWriteWaivers(currentTuneIsSupercharged);

    #region Device state

    private void OnDeviceStateChanged(DeviceStateChangedArgs args)
    {
        // A device that requires a firmware update drops any cached firmware verdict.
        if (_deviceSvc.CurrentUnreadyReason == DeviceUnreadyReason.FirmwareUpdateRequired)
        {
            DevicePanel.FirmwareCheckLabel = null;
        }
        // This runs after the label is cleared, so the panel never shows a stale verdict for a
        // unit that needs an update.
        DevicePanel.UpdateFromDevice(_deviceSvc);
        OnPropertyChanged(nameof(DetectHintText));
        NotifyDeviceDependentCommands();

        // Re-check the firmware when the connected unit changes. Keyed on
        // serial+firmware so the same programmer is not re-checked on every link cycle.
        var serial = _deviceSvc.ConnectedCpuSerial;
        var firmware = _deviceSvc.FirmwareVersion;
        // For example, serial "A1B2" with firmware 3.4 gives "A1B2:3.4". A missing serial or
        // firmware gives null.
        var firmwareKey = !string.IsNullOrWhiteSpace(serial) && firmware is not null
            ? $"{serial}:{firmware}"
            : null;
        if (firmwareKey is null)
        {
            _firmwareCheckedFor = null; // forget: if the unit returns, check again
        }
        else if (firmwareKey != _firmwareCheckedFor)
        {
            // The key is recorded before the check runs. A check that fails silently is not
            // retried until the unit disconnects or its serial or firmware changes.
            _firmwareCheckedFor = firmwareKey;
            CheckFirmwareAsync();
        }

        // Prompt once per connected unit whose programmer is claimed by another account,
        // offering a transfer to the signed-in account.
        MaybePromptForeignDevice();

        // A connected unit the API refused gets a distinct "not accepted" prompt.
        MaybeTellRefusedDevice();
    }

    // Each refused unit is told once per app run, keyed by serial.
    private void MaybeTellRefusedDevice()
    {
        var serial = _deviceSvc.ConnectedCpuSerial;
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        var message = _deviceSvc.RefusalMessage;
        if (message is null)
        {
            return;
        }

        // HashSet.Add returns false for a serial already told. The Add only happens once a refusal
        // message exists, so a unit refused later in the run is still told.
        if (!_refusedDeviceTold.Add(serial))
        {
            return;
        }

        _prompt.Inform(message, "Programmer Not Accepted", PromptSeverity.Warning);
    }

    // Each foreign-owned device gets the question exactly once per app run; a serial only
    // re-prompts after the device is seen again as non-foreign.
    private void MaybePromptForeignDevice()
    {
        var serial = _deviceSvc.ConnectedCpuSerial;
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        // Unit is ours: clear its suppression so a later re-foreign transfer re-prompts.
        if (!_deviceSvc.IsForeignOwned)
        {
            // Removing the serial lets the prompt return if the unit becomes foreign-owned again.
            _foreignDevicePrompted.Remove(serial);
            return;
        }

        // A transfer is already requested: don't re-prompt.
        if (_deviceSvc.DeviceTransferRequested)
        {
            // This check comes before the Add, so a pending transfer does not use up the
            // once-per-run prompt.
            return;
        }

        // The serial is recorded before asking, so declining the prompt also counts as asked.
        if (!_foreignDevicePrompted.Add(serial))
        {
            return; // already asked this app run
        }

        if (_prompt.Confirm(
                "This programmer is registered to another account.\n\nWould you like to request a transfer of this device to your account? An administrator will review the request.",
                "Programmer registered to another account"))
        {
            _ = RunDeviceTransferAsync();
        }
    }

    // Failure text for a transfer request, with the server's reason appended when there is one.
    internal static string TransferFailedText(string? reason)
        => string.IsNullOrWhiteSpace(reason)
            ? "Could not request the transfer. Please try again, or contact Talbetro."
            : $"Could not request the transfer. Please try again, or contact Talbetro.\n\n{reason.Trim()}";

    #endregion

    private async Task<FirmwareCheckResult?> CheckFirmwareAsync()
    {
        try
        {
            // Every exception is swallowed, cancellation included, and null is returned.
            return await _firmwareCheck.CheckAsync();
        }
        catch
        {
            // The auto-check is best-effort: stay silent on failure.
            return null;
        }
    }

    /// <summary>
    /// Shows the firmware verdict in the Programmer panel and refreshes the
    /// device readiness.
    /// </summary>
    private void ApplyFirmwareCheckLabel(FirmwareCheckResult result)
    {
        // An unrecognised status clears the label.
        DevicePanel.FirmwareCheckLabel = result.Status switch
        {
            FirmwareStatus.UpToDate => "Current",
            FirmwareStatus.UpdateAvailable => "Update available",
            FirmwareStatus.MandatoryUpdateRequired => "Outdated",
            _ => null,
        };
        // Readiness is refreshed before the panel redraw, so the panel reflects the new verdict.
        _deviceSvc.RefreshReadiness();
        DevicePanel.UpdateFromDevice(_deviceSvc);
    }

    private async Task OnSessionExpiredAsync()
    {
        // The shell is reset before the prompt appears, so the message shows over the signed-out
        // state.
        await ReturnToSignedOutStateAsync();
        _prompt.Inform("Your session has expired. Please sign in again to continue.", "Session Expired", PromptSeverity.Info);
    }

    private bool CanLogout() => IsSignedIn && NoOperationRunning;

    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        // Declining the confirmation leaves the session untouched.
        if (!Confirm("Sign out of MELVARIO and return to the login screen?", "Logout")) return;
        await ReturnToSignedOutStateAsync();
    }

    // Clears credentials and restores the shell to its signed-out defaults. Shared by the
    // explicit Logout action and the session-expiry path.
    private async Task ReturnToSignedOutStateAsync()
    {
        await _auth.SignOutAsync();
        SignedInText = "Not signed in";
        AccountPanel.Name = string.Empty;
        AccountPanel.Email = string.Empty;
        AccountPanel.TierLabel = string.Empty;
        IsAdmin = false;
        IsNotAdmin = true;
        IsDealerOrAdmin = false;
        _isDiy = false;
        IsSignedIn = false;
        // The device service is told about the sign-out as well, so device readiness follows the
        // signed-out state.
        _deviceSvc.SetSignedIn(false, false);
        // Clear any in-flight funnel state and the operator identity.
        _nomineeAccountId = null;
        _nomineeName = null;
        _nomineeEmail = null;
        _inlineCustomerToken = null;
        _inlineFirstName = null;
        _inlineLastName = null;
        // With both the nominee and the operator null, RefreshOnBehalfOf sees null == null and
        // reads the self-serve state.
        _operatorAccountId = null;
        _nominationSet = false;
        RefreshOnBehalfOf();
        SetWriteActive(false);
        WriteEcuVm = null;
        // Back to the Main tab, so a subsequent sign-in lands on a sensible default.
        CurrentTab = "main";
        // Drop the previous detection and the panels' data so the next session re-detects.
        _detection.Reset();
        // Detection is reset first, then the cleared nomination is pushed: a null account id and
        // an inline flag of false.
        PushNominationToDetection();
        DetectedEcuPanel.Reset();
        MyEcusVm.Reset();
        MyDevicesVm.Reset();
        SupportedEcusVm.Reset();
        // Revert the ECU source to the startup one.
        if (EcuSourceSvc.Current != EcuSourceSvc.Startup)
        {
            EcuSourceSvc.Use(EcuSourceSvc.Startup);
        }
        // Listeners are notified even when the source was already the startup one.
        NotifyEcuSourceChanged();
        NotifyDeviceDependentCommands();
        NotifyDetectionDependentCommands();
    }

}
