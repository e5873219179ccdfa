/*
 * Loads the signed-in account and runs the full verify of a detected ECU.
 * PopulateAccountFromApiAsync asks the API for the account and self-registers a newcomer. It signs
 * out a missing, disabled or unverified account, then applies tier flags and balances, resets
 * per-account state and registers the install before marking the user signed in.
 * RunDeviceTransferAsync reports the outcome of a device transfer request. OnEcuIdentifiedAsync
 * picks what to compare against, runs the read-back under an ECU operation scope with a progress
 * dialog, and reports the outcome.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    internal enum AlnovexWriteChoice
    {
        Submit,
        FlashAnyway,
        Cancel,
    }

    // ---- Signed-in account -------------------------------------------
    // Loads (or self-registers) the signed-in account, applies its tier and credit balances, and finishes sign-in.
    private async Task PopulateAccountFromApiAsync(AuthUser user, CancellationToken ct)
    {
        HttpClient apiClient = _httpFactory.CreateClient("melvario-api");
        AccountMeResponse? me = null;
        try
        {
            // A newcomer's 401 here is "not registered yet", not a lost session.
            using HttpRequestMessage probe = new HttpRequestMessage(HttpMethod.Get, AccountMeUrl);
            probe.Options.Set(AuthHttpHandler.NotASessionLoss, true);
            HttpResponseMessage meReply = await apiClient.SendAsync(probe, ct);
            // Both 401 and 404 count as "no account yet" and lead to self-registration. Any other
            // failing status leaves me null.
            if (meReply.StatusCode == HttpStatusCode.Unauthorized || meReply.StatusCode == HttpStatusCode.NotFound)
            {
                // Splits on the first space only, so "Ana Maria Lopez" gives first name "Ana" and
                // last name "Maria Lopez". A single-word name gives a null last name.
                string[] nameParts = user.Name.Split(' ', 2, StringSplitOptions.None);
                SelfRegisterRequest newcomer = new SelfRegisterRequest(user.Email, nameParts[0], nameParts.Length > 1 ? nameParts[1] : null);
                // The registration reply is not inspected; the follow-up GET decides.
                // GetFromJsonAsync throws on a non-success status, which the catch turns into me
                // being null.
                await apiClient.PostAsJsonAsync("api/v1/accounts/register", newcomer, ct);
                me = await apiClient.GetFromJsonAsync<AccountMeResponse>(AccountMeUrl, ct);
            }
            else
            {
                // A status such as 500 skips reading and leaves me null.
                if (meReply.IsSuccessStatusCode)
                {
                    me = await meReply.Content.ReadFromJsonAsync<AccountMeResponse>(ct);
                }
            }
        }
        catch
        {
            // Probe unreachable; the null check below turns it into the load-failure path.
        }

        // The three rejections run in order: load failure, then disabled, then unverified. Each
        // signs out and returns before any signed-in state is changed.
        if (me is null)
        {
            SignInErrorText = "Couldn't load your account. Please try signing in again.";
            await _auth.SignOutAsync();
            return;
        }

        if (!me.IsActive)
        {
            SignInErrorText = "Your account has been disabled. Please contact Talbetro for assistance.";
            await _auth.SignOutAsync();
            return;
        }

        if (!me.EmailVerified)
        {
            SignInErrorText = "Please verify your email before signing in. We've emailed you a verification link — open it, then sign in again.";
            await _auth.SignOutAsync();
            return;
        }

        // string.Concat treats a null part as empty and Trim drops the spare space, so ("Ana",
        // null) gives "Ana".
        string mergedName = me is not null ? string.Concat(me.FirstName, " ", me.LastName).Trim() : user.Name;
        string mergedEmail = me?.Email ?? user.Email;
        // Role drives permissions and falls back to the user's role hint, then to "customer".
        string mergedTier = me?.Role ?? user.RoleHint ?? "customer";
        // tier for column visibility (DerivedTier), role for permissions.
        string mergedDisplayTier = me?.DerivedTier ?? user.RoleHint ?? "customer";
        _operatorAccountId = me?.AccountId;
        AccountPanel.Name = mergedName;
        AccountPanel.Email = mergedEmail;
        // A tier outside the four known ones is shown as its raw text.
        AccountPanel.TierLabel = mergedDisplayTier switch
        {
            "admin" => "Admin",
            "dealer" => "Dealer",
            "diy" => "DIY",
            "customer" => "Customer",
            _ => mergedDisplayTier,
        };
        // A null account maps to an empty array, so the balances are cleared rather than left
        // over.
        ApplyCreditBalances(me?.CreditBalances.Select(c => new CreditBalanceItem(c.Name, c.Balance)).ToArray() ?? Array.Empty<CreditBalanceItem>());
        SignedInText = $"Signed in: {mergedEmail}";
        // The comparisons ignore case, so "Admin" also counts, and the dealer flag includes
        // admins.
        IsAdmin = mergedTier.Equals("admin", StringComparison.OrdinalIgnoreCase);
        IsNotAdmin = !IsAdmin;
        IsDealerOrAdmin = IsAdmin || mergedTier.Equals("dealer", StringComparison.OrdinalIgnoreCase);
        _isDiy = mergedDisplayTier.Equals("diy", StringComparison.OrdinalIgnoreCase);
        // Clears any on-behalf-of nomination and inline customer details from a previous account
        // before RefreshOnBehalfOf recomputes from the empty state.
        _nomineeAccountId = null;
        _nomineeName = null;
        _nomineeEmail = null;
        _inlineCustomerToken = null;
        _inlineFirstName = null;
        _inlineLastName = null;
        _nominationSet = false;
        RefreshOnBehalfOf();
        // Per-account lists are reset so they are fetched again for the new account.
        MyEcusVm.Reset();
        MyDevicesVm.Reset();
        SupportedEcusVm.Reset();
        // Re-evaluate the tabs against the new account's tier.
        OnPropertyChanged("IsMainTab");
        OnPropertyChanged("IsMyEcusTab");
        OnPropertyChanged("IsMyDevicesTab");
        OnPropertyChanged("IsSupportedTab");

        // If install registration fails, the method returns before IsSignedIn is set and the
        // catalogue refresh runs.
        if (!await TryRegisterInstallAsync(ct))
        {
            return;
        }

        IsSignedIn = true;
        SignInErrorText = string.Empty;
        await _modelScanConfig.RefreshAsync(ct);
        // The supported-ECU load is started without being awaited, so sign-in does not wait on it.
        SupportedEcusVm.LoadAsync(ct);
        // The device service is told of the sign-in last, after the admin flag is final.
        _deviceSvc.SetSignedIn(true, IsAdmin);
    }

    internal async Task RunDeviceTransferAsync()
    {
        try
        {
            // The device panel and command states are refreshed for every result, because the
            // request can change the device's availability.
            DeviceTransferRequestOutcome flow = await _deviceSvc.RequestDeviceTransferAsync();
            DevicePanel.UpdateFromDevice(_deviceSvc);
            NotifyDeviceDependentCommands();
            (string message, PromptSeverity severity) = flow.Result switch
            {
                DeviceTransferRequestResult.Requested =>
                    ("Transfer requested. An administrator will review it; the device stays unavailable until then.", PromptSeverity.Info),
                DeviceTransferRequestResult.AlreadyPending =>
                    ("A transfer request for this programmer is already awaiting an administrator's review. It must be resolved before a new request can be made. Contact Talbetro if it is not yours.", PromptSeverity.Info),
                _ => (TransferFailedText(flow.Reason), PromptSeverity.Warning),
            };
            _prompt.Inform(message, "Device transfer", severity);
        }
        catch (Exception unreachable)
        {
            // A thrown exception is reported as a warning carrying its message, the same way as a
            // failed result.
            _prompt.Inform(TransferFailedText(unreachable.Message), "Device transfer", PromptSeverity.Warning);
        }
    }

    // ---- Full Verify ------------------------------------------------
    [RelayCommand(CanExecute = nameof(CanVerifyEcu))]
    private Task VerifyEcuAsync() => OnEcuIdentifiedAsync();

    internal async Task OnEcuIdentifiedAsync()
    {
        // The scope is disposed on every return path below.
        using (EcuOperationScope())
        {
            // Refresh the resolution for the licence key before judging it.
            Guid? licenceKey = _detection.Resolution?.Ecu?.LicenceKey;
            if (licenceKey is not null)
            {
                // Only a known licence key triggers a refresh; without one, the current resolution
                // is judged as it stands.
                await _detection.RefreshResolutionAsync(licenceKey.Value);
            }

            if (_detection.Resolution?.Status is EcuStatus.Unverifiable or EcuStatus.LostRecord)
            {
                _prompt.Inform("Unable to verify this ECU: there is no record of what should be on it.\n\nIts licence key was read from the chip but Talbetro holds no matching record, so there is nothing to compare a read-back against. Send it to Talbetro for review, or re-detect once the record has been restored.", "Verify - Full", Services.Ui.PromptSeverity.Warning);
                return;
            }

            // The ECU has a record but no current bin on it.
            EcuSummaryDto? ecuSummary = _detection.Resolution?.Ecu;
            if (ecuSummary is not null && ecuSummary.CurrentBinFileId is null)
            {
                _prompt.Inform("Unable to verify this ECU: no calibration is on record for it.\n\nIts record exists, but Talbetro holds no current bin for it - the last write may not have completed - so there is nothing to compare a read-back against. Write a tune to it, or send it to Talbetro for review.", "Verify - Full", Services.Ui.PromptSeverity.Warning);
                return;
            }

            // The key comes from the resolved record, or else from the hex read off the chip. With
            // neither, verification falls back to the model's stock calibration.
            Guid? key = _detection.Resolution?.Ecu?.LicenceKey ?? ParseLicenceKeyHex(_detection.DetectedLicenceKeyHex);
            Guid? stockBinFileId = null;
            if (key is null)
            {
                if (_detection.Resolution is null)
                {
                    _prompt.Inform("Unable to verify: no ECU has been detected.\n\nPress Detect ECU first.", "Verify - Full", Services.Ui.PromptSeverity.Warning);
                    return;
                }
                // The pattern both rejects a null model id and binds it as modelId.
                if (_detection.Resolution?.EcuModelId is not Guid modelId)
                {
                    _prompt.Inform("Unable to verify this ECU: its model is not in the catalogue, so there is no stock calibration to compare against.", "Verify - Full", Services.Ui.PromptSeverity.Warning);
                    return;
                }
                stockBinFileId = (await GetStockBinAsync(modelId))?.BinFileId;
                if (stockBinFileId is null)
                {
                    _prompt.Inform("Unable to verify this ECU: no stock calibration is on file for this model, so there is nothing to compare against.", "Verify - Full", Services.Ui.PromptSeverity.Warning);
                    return;
                }
            }
            // This check comes after the comparison target is settled and before any flash work
            // starts.
            if (!await EnsureWorkingEcuAsync("Verify - Full"))
            {
                return;
            }

            string comparisonTarget = stockBinFileId is null ? "its licensed tune" : "the catalogue calibration it carries (factory stock unless it carries a tune)";
            FullVerifyOutcome? outcome = null;
            // outcome is set inside the callback, so it stays null when the run is cancelled or
            // fails and ExecuteFlashAsync has already reported it.
            await ExecuteFlashAsync(ct => _dialogs.RunVerifyWithProgress(comparisonTarget, async (progress, token) =>
            {
                // If there is no stock id, key is non-null: the null-key path either set
                // stockBinFileId or returned.
                outcome = stockBinFileId is { } backupId
                    ? await _flashService.VerifyFullAgainstStockAsync(backupId, progress, token)
                    : await _flashService.VerifyFullAsync(key!.Value, progress, token);
            }), "Verify - Full");
            if (outcome is null)
            {
                // The operation ended some other way and has already been reported.
                return;
            }
            if (outcome.Outcome == "ecu_changed")
            {
                _prompt.Inform("An ECU change was detected. Nothing was compared." + ReasonSuffix(outcome.Reason) + "\n\nRun Detect ECU again for the connected ECU.", "ECU Change Detected", PromptSeverity.Warning);
                // Detection is cleared so the old ECU's resolution is not reused for the newly
                // connected one.
                ClearDetection();
                return;
            }
            string target = comparisonTarget;
            if (outcome.Outcome == "mismatch")
            {
                // Declining the Error-severity prompt ends the flow without submitting the
                // read-back.
                if (!_prompt.Confirm($"Verification FAILED: the ECU does not match {target}." + ReasonSuffix(outcome.Reason) + "\n\n" + "Send the ECU's read-back to Talbetro for a look?", "Verify Failed. Do Not Start Engine", new PromptSeverity?(PromptSeverity.Error)))
                {
                    return;
                }
                await ReadAndSubmitAsync(outcome.ReadBack);
                return;
            }
            if (outcome.Outcome == "match")
            {
                _prompt.Inform($"Verification passed: the ECU matches {target}.", "Verify - Full", Services.Ui.PromptSeverity.Info);
            }
            else
            {
                // Any outcome other than ecu_changed, mismatch or match lands here as
                // inconclusive.
                _prompt.Inform("Unable to verify this ECU." + ReasonSuffix(outcome.Reason), "Verify - Full", Services.Ui.PromptSeverity.Warning);
            }
        }
    }
}
