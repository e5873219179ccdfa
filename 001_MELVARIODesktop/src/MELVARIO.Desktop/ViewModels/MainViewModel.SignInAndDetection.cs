using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Auth;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Auth;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Submission;
using MELVARIO.Shared.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net;
using System.Threading;
using System.Net.Http.Json;

namespace MELVARIO.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Takes over a portal session that is already running. The portal is asked for a
    /// handoff ticket, and the ticket is redeemed for this app's own session.
    ///
    /// Outside the installed app there is no portal to hand over, the ticket never
    /// arrives, and the normal Sign in flow below is the fallback.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueAsPortalAccount), IncludeCancelCommand = true)]
    private async Task ContinueAsPortalAccountAsync(CancellationToken ct = default)
    {
        // No presence service means there is no portal to hand over. Nothing has been changed yet,
        // so there is nothing to reset.
        if (_portalPresence is null)
        {
            return;
        }

        // Set before the first await, so sign-up and create-account are disabled and
        // CancelSignInFlow is enabled. The finally block always clears it.
        IsSigningIn = true;
        SignInErrorText = string.Empty;

        try
        {
            // A null ticket means the wait of LoopbackBridge.TicketWait ran out without an answer.
            var ticket = await _portalPresence.RequestTicketAsync(LoopbackBridge.TicketWait, ct);
            if (ticket is null)
            {
                SignInErrorText = "The portal did not hand over its session in time. Sign in below instead.";
                return;
            }

            var http = _httpFactory.CreateClient(AnonymousApiClient);
            using var response = await http.PostAsJsonAsync("api/v1/auth/handoff/redeem", new RedeemHandoffRequest(ticket, "desktop"), ct);
            // A non-success status is read as no answer, so it gets the same message as a blank
            // token.
            var redeemed = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<RedeemHandoffResponse>(ct)
                : null;

            if (redeemed is null || string.IsNullOrWhiteSpace(redeemed.Token))
            {
                SignInErrorText = "The portal's session could not be continued here. Sign in below instead.";
                return;
            }

            // This is checked after the redeem call, so by this point the ticket has already been
            // redeemed.
            if (_auth is not HandedSessionAuthService handedSession)
            {
                SignInErrorText = "This build cannot continue a portal session. Sign in below instead.";
                return;
            }

            // The session is adopted first, then the account is filled in from the API with it.
            var user = handedSession.Continue(redeemed);
            await PopulateAccountFromApiAsync(user, ct);
        }
        catch (OperationCanceledException)
        {
            // This covers both the operator's cancel and cancellation while waiting for the
            // ticket.
            SignInErrorText = "Continuing was cancelled.";
        }
        catch (Exception ex)
        {
            SignInErrorText = $"Could not continue the portal's session: {ex.Message}";
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// Stays false once an account was created, so the same form cannot register twice until a form
    /// field or form switch resets AccountCreated.
    /// </summary>
    private bool CanSignUp() => !IsSigningIn && !AccountCreated;

    /// <summary>
    /// On a simulator launch, detection is allowed without a ready programmer, because the source
    /// picker can still choose the simulator.
    /// </summary>
    private bool CanDetectEcu() => IsSignedIn && NotBusy && (DeviceReady || CanChooseEcuSource);

    private bool DeviceReady => _deviceSvc.CurrentReadiness == DeviceReadiness.Ready;

    private bool DeviceReadyOrSimulated => DeviceReady || IsEcuSimulated;

    /// <summary>True while the detected ECU panel carries a checksum warning, which blocks writes.</summary>
    private bool WriteBlockedByMissingChecksum => DetectedEcuPanel.HasChecksumWarning;

    /// <summary>
    /// Every write path also needs a resolved panel that allows writing and carries no checksum
    /// warning.
    /// </summary>
    private bool CanWriteEcu() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && DetectedEcuPanel.Commands.CanWrite && !WriteBlockedByMissingChecksum;

    // A dealer flash stops at the ECU's stock tune, so it is refused exactly where a write is refused.
    private bool CanFlashToStock() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && DetectedEcuPanel.Commands.CanFlashToStock && !WriteBlockedByMissingChecksum;

    /// <summary>
    /// Return to stock is gated exactly like a write.
    /// </summary>
    private bool CanReturnToStock() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && DetectedEcuPanel.Commands.CanReturnToStock && !WriteBlockedByMissingChecksum;

    /// <summary>
    /// Verify also needs a resolution from the last detection, not just a detected ECU.
    /// </summary>
    private bool CanVerifyEcu() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && DetectedEcuPanel.Commands.CanVerify && _detection.Resolution is not null;

    /// <summary>
    /// Transfers do not need the programmer, only a signed-in, idle session and a panel that allows
    /// them.
    /// </summary>
    private bool CanTransferIn() => IsSignedIn && NotBusy && DetectedEcuPanel.Commands.CanTransferIn;

    private bool CanTransferOut() => IsSignedIn && NotBusy && DetectedEcuPanel.Commands.CanTransferOut;

    /// <summary>
    /// Read and submit needs a resolution but not any particular panel command.
    /// </summary>
    private bool CanReadAndSubmit() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && _detection.Resolution is not null;

    /// <summary>
    /// True once Talbetro's database doesn't recognise the detected ECU model.
    /// </summary>
    public bool IsUnknownEcuDetected => _detection.State == EcuDetectionState.UnknownEcu;

    /// <summary>
    /// This is also the gate for offering the unknown-ECU submission in MaybePromptUnknownEcuAsync.
    /// </summary>
    private bool CanSubmitUnknownEcu() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && _detection.State == EcuDetectionState.UnknownEcu;

    // Admin: write straight to the unit, without resolving an ECU first.
    private bool CanDirectWrite() => IsSignedIn && IsAdmin && NotBusy && DeviceReadyOrSimulated;

    /// <summary>
    /// RC reset needs a detected ECU that reports an Scc value.
    /// </summary>
    private bool CanPerformRcReset() => IsSignedIn && NotBusy && DeviceReadyOrSimulated && _detection.DetectedEcu?.Scc is not null;

    /// <summary>
    /// Firmware update depends on the device service's CanFlashFirmware, not on programmer
    /// readiness.
    /// </summary>
    private bool CanUpdateFirmware() => IsSignedIn && IsAdmin && NotBusy && _deviceSvc.CanFlashFirmware;

    // ── CIAM sign-in + account sign-up ───────────────────────────────────

    /// <summary>Cancels a sign-in that is waiting on the identity provider. Only meaningful while
    /// one is in flight; pressing it again then is harmless.</summary>
    [RelayCommand(CanExecute = nameof(IsSigningIn))]
    private void CancelSignInFlow()
    {
        // One handler serves every flow that sets IsSigningIn. Only the running command has a
        // token to cancel.
        SignInCommand.Cancel();
        CreateAccountCommand.Cancel();
        SignUpCommand.Cancel();
        ContinueAsPortalAccountCommand.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanSignIn), IncludeCancelCommand = true)]
    private async Task SignInAsync(CancellationToken ct = default)
    {
        IsSigningIn = true;
        SignInErrorText = string.Empty;

        try
        {
            // Bounded: the operator must be able to walk back from a sign-in window
            // instead of being stuck on it.
            using var browser = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on the operator's cancel or on the timeout. The catch filters
            // below check ct to tell which one it was.
            browser.CancelAfter(SignInBrowserTimeout);

            AuthUser? user;
            try
            {
                // A provider with in-app sign-up is the mock one, whose sign-in is
                // resolved here against the API's account lookup.
                user = _auth.SupportsInAppSignUp
                    ? await ResolveMockSignInAsync(browser.Token)
                    : await _auth.SignInAsync(browser.Token);
            }
            finally
            {
                // Put the focus back on the app whatever the outcome.
                _dialogs.ReturnFocusToApp();
            }

            // A null user means the operator backed out or the mock lookup already set its own
            // error text. Nothing is populated.
            if (user is not null)
            {
                await PopulateAccountFromApiAsync(user, ct);
            }
        }
        catch (SignInCancelledException)
        {
            SignInErrorText = "Sign-in was cancelled.";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our bound fired, not the operator's cancel. Say so.
            SignInErrorText = $"Sign-in took too long ({SignInBrowserTimeout.TotalMinutes:0} minutes). " +
                              "If a sign-in window is still open, close it and try again.";
        }
        catch (OperationCanceledException)
        {
            // Reached only when ct itself was cancelled, i.e. the operator cancelled.
            SignInErrorText = "Sign-in was cancelled.";
        }
        catch (Exception ex)
        {
            SignInErrorText = $"Sign-in failed: {ex.Message}";
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// Signs in through the mock identity provider: the entered email must be a registered
    /// account, its role is read from the API, and the mock service is then signed in as
    /// that account.
    /// </summary>
    private async Task<AuthUser?> ResolveMockSignInAsync(CancellationToken ct)
    {
        // The mock dialog opens prefilled with the current SignInEmail. A null result is a cancel.
        var result = _dialogs.MockCiamSignIn(SignInEmail);
        if (result is null)
        {
            return null; // cancelled like the live browser's back-out
        }

        var email = result.Email.Trim();
        // The trimmed address is written back, so the field shows exactly what was checked.
        SignInEmail = email;
        // The mock path checks only for an '@'. Everything else is left to the lookup.
        if (email.Length == 0 || !email.Contains('@'))
        {
            SignInErrorText = "Please enter your email address.";
            return null;
        }

        var http = _httpFactory.CreateClient("melvario-api");
        using var resp = await http.GetAsync($"api/v1/accounts/lookup?email={Uri.EscapeDataString(email)}", ct);
        // 404 and 409 get their own messages. Any other failure falls through to the generic one
        // with its status code.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            SignInErrorText = "No account found for that email address.";
            return null;
        }
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            SignInErrorText = "That account is inactive or its email is not yet verified.";
            return null;
        }
        if (!resp.IsSuccessStatusCode)
        {
            SignInErrorText = $"Could not verify the account ({(int)resp.StatusCode}).";
            return null;
        }

        var lookup = await resp.Content.ReadFromJsonAsync<AccountLookupResponse>(ct);
        if (lookup is null)
        {
            SignInErrorText = "Unexpected response from the server.";
            return null;
        }

        // A per-request message keeps the mock headers off the shared client.
        using var meReq = new HttpRequestMessage(HttpMethod.Get, "api/v1/accounts/me");
        meReq.Headers.TryAddWithoutValidation("X-Mock-Account-Id", lookup.AccountId.ToString());
        meReq.Headers.TryAddWithoutValidation("X-Mock-Role", "admin");
        using var meResp = await http.SendAsync(meReq, ct);
        // The role falls back to "customer" when /me fails or returns no role.
        var role = meResp.IsSuccessStatusCode
            ? (await meResp.Content.ReadFromJsonAsync<AccountMeResponse>(ct))?.Role ?? "customer"
            : "customer";

        var user = new AuthUser(lookup.AccountId.ToString(), lookup.DisplayName, email, role);
        // Reaches the mock service through a HandedSessionAuthService wrapper. If neither is a
        // MockAuthService, the user is returned without being set on the service.
        var inner = (_auth is HandedSessionAuthService handedSession ? handedSession.Inner : _auth) as MockAuthService;
        inner?.SetSignedInAccount(user);
        return user;
    }

    [RelayCommand(CanExecute = nameof(CanCreateAccount))]
    private async Task CreateAccountAsync(CancellationToken ct = default)
    {
        // Providers with in-app sign-up get the local form. All others sign up in the provider's
        // browser.
        if (_auth.SupportsInAppSignUp)
        {
            ShowSignUp = true;
            return;
        }

        await SignUpViaIdentityProviderAsync(ct);
    }

    private bool CanCreateAccount => !IsSigningIn;

    /// <summary>
    /// Creates an account at the identity provider in the browser, then registers it with the
    /// API. Until it is registered the account exists only at the provider: <c>/me</c> finds
    /// nothing for it.
    ///
    /// An email that already has an account is refused at the register step, and the operator
    /// is sent to Sign In instead.
    /// </summary>
    private async Task SignUpViaIdentityProviderAsync(CancellationToken ct = default)
    {
        IsSigningIn = true;
        SignInErrorText = string.Empty;

        try
        {
            // Bounded, like the sign-in flow, for the same reason.
            using var browser = CancellationTokenSource.CreateLinkedTokenSource(ct);
            browser.CancelAfter(SignUpBrowserTimeout);

            AuthUser user;
            try
            {
                user = await _auth.SignUpInteractiveAsync(browser.Token);
            }
            finally
            {
                // Put the focus back on the app whatever the outcome.
                _dialogs.ReturnFocusToApp();
            }

            // Without an email nothing can be registered, so the provider sign-in just made is
            // signed out again.
            if (string.IsNullOrWhiteSpace(user.Email))
            {
                await _auth.SignOutAsync();
                SignInErrorText = "The identity provider returned no email address for the new account, " +
                                  "so it cannot be registered. Please try again, or contact your dealer.";
                return;
            }

            // A provider with no profile-name step can hand back a placeholder, or the email,
            // instead of a person's name. Neither is registered as the name.
            var email = user.Email;
            var providerName = EntraAuthService.IsProviderPlaceholderName(user.Name) ||
                               string.Equals(user.Name?.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase)
                ? null : user.Name;

            // E.g. "Ana Maria Silva" gives given name "Ana" and family name "Maria Silva".
            // Provider GivenName/FamilyName take precedence.
            var nameParts = (providerName ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var givenName = user.GivenName ?? (nameParts.Length > 0 ? nameParts[0] : null) ?? email.Split('@')[0];
            var familyName = user.FamilyName ?? (nameParts.Length > 1 ? string.Join(' ', nameParts[1..]) : null);

            var http = _httpFactory.CreateClient("melvario-api");
            using var reg = await http.PostAsJsonAsync(
                "api/v1/accounts/register",
                new SelfRegisterRequest(email, givenName, familyName), ct);

            // An already-registered email is answered with HTTP 409 and error "email_taken".
            if (reg.StatusCode == HttpStatusCode.Conflict && await ErrorCodeAsync(reg) == "email_taken")
            {
                await _auth.SignOutAsync();
                SignInErrorText = EmailTakenAtSignUpText(email);
                return;
            }

            // A 409 without the email_taken code gets the longer explanation below.
            if (reg.StatusCode == HttpStatusCode.Conflict)
            {
                // Sign out AND end the identity provider's own session, not just ours, or the
                // browser keeps answering this email with the existing account.
                await _auth.SignOutAsync();
                var providerSessionEnded = false;
                // Only a provider that exposes an end-session URL can have its browser session
                // ended here. The message below depends on which case it was.
                if (_auth.ProviderSignOutUrl is { } endSession)
                {
                    _dialogs.OpenExternalUrl(endSession);
                    providerSessionEnded = true;
                }

                SignInErrorText =
                    $"{email} already has an MELVARIO account, so nothing was created. Your browser was still signed in as " +
                    "that account at the identity provider (signing out of the portal does not end that), and it answered " +
                    "instead of the sign-up page." +
                    (providerSessionEnded
                        ? " That sign-in has now been ended in your browser: press Create account again to reach the " +
                          "sign-up page, or Sign In to use the existing account (you will be asked for your password)."
                        : " Press Sign In to use the existing account (you will be asked for your password).");
                return;
            }

            if (!reg.IsSuccessStatusCode)
            {
                SignInErrorText = $"Could not create your account ({(int)reg.StatusCode}). Please try again.";
                return;
            }

            // Only a successful registration reaches the account load.
            await PopulateAccountFromApiAsync(user, ct);
            return;
        }
        catch (SignInCancelledException)
        {
            SignInErrorText = "Sign-up was cancelled.";
            return;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            SignInErrorText =
                $"Sign-up took too long ({SignUpBrowserTimeout.TotalMinutes:0} minutes), so nothing was created. " +
                $"Close any sign-in window that is still open and press Create account again.";
            return;
        }
        catch (OperationCanceledException)
        {
            SignInErrorText = "Sign-up was cancelled.";
            return;
        }
        catch (Exception ex)
        {
            SignInErrorText = $"Sign-up failed: {ex.Message}";
            return;
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// The sign-up screen's statement when the email already has an MELVARIO account; the right
    /// next step is the existing account.
    /// </summary>
    internal static string EmailTakenAtSignUpText(string email) =>
        $"{email} already has an MELVARIO account, so a new one was not created. If you were sent an MELVARIO " +
        "activation email, open its link to finish setting up that account. Otherwise press Sign In and use " +
        "that account's password, or contact Talbetro.";

    /// The machine-readable <c>error</c> code of an API error body (<c>email_taken</c>, ...),
    /// or null when the body is not such a shape.
    private static async Task<string?> ErrorCodeAsync(HttpResponseMessage response)
    {
        try
        {
            // Called without a token. Any failure to read or parse the body yields null rather
            // than an exception.
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            return body.ValueKind == System.Text.Json.JsonValueKind.Object
                && body.TryGetProperty("error", out var code)
                && code.ValueKind == System.Text.Json.JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (Exception)
        {
            // Not JSON, or not ours: fall back to the caller's status code.
            return null;
        }
    }

    [RelayCommand]
    private void BackToSignIn() => ShowSignUp = false;

    [RelayCommand(CanExecute = nameof(CanSignUp))]
    private async Task SignUpAsync(CancellationToken ct = default)
    {
        // Null fields are treated as empty, so the checks below need no null handling.
        var email = SignUpEmail?.Trim() ?? string.Empty;
        var first = SignUpFirstName?.Trim() ?? string.Empty;
        var last  = SignUpLastName?.Trim() ?? string.Empty;

        // A deliberately loose check: non-empty, with at least one '@' and one '.'.
        if (email.Length == 0 || !email.Contains('@') || !email.Contains('.'))
        {
            SignInErrorText = "Please enter a valid email address.";
            return;
        }

        // Only the first name is required. An empty last name is sent as null.
        if (first.Length == 0)
        {
            SignInErrorText = "Please enter your first name.";
            return;
        }

        // Set only after validation, so a validation error never toggles the busy state.
        IsSigningIn = true;
        SignInErrorText = string.Empty;

        try
        {
            // Create the account with the identity provider
            var user = await _auth.SignUpAsync(email, first, last.Length == 0 ? null : last, ct);

            // Then register the account in the MELVARIO API so credits and role are tracked
            var http = _httpFactory.CreateClient("melvario-api");
            // Registered with the same trimmed values that were sent to the provider.
            using var reg = await http.PostAsJsonAsync(
                "api/v1/accounts/register",
                new SelfRegisterRequest(email, first, last.Length == 0 ? null : last), ct);

            // 409 means the account already exists — treat as success
            if (!reg.IsSuccessStatusCode && reg.StatusCode != HttpStatusCode.Conflict)
            {
                SignInErrorText = $"Could not create your account ({(int)reg.StatusCode}). Please try again.";
                return;
            }

            await PopulateAccountFromApiAsync(user, ct);
            // The outcome is decided by whether /me found an active account, not by the register
            // status.
            if (IsSignedIn)
            {
                ShowSignUp = false;
            }
            else
            {
                // New accounts are inactive until their email is verified, so /me
                // yields nothing. That is expected, not a failure: tell them what to do
                // and go back to sign in.
                AccountCreated = true;
                SignInErrorText = "Your account has been created. Check your email for the verification link, then use “Back to sign in” to log in.";
            }
        }
        catch (OperationCanceledException)
        {
            SignInErrorText = "Sign-up was cancelled.";
        }
        catch (Exception ex)
        {
            SignInErrorText = $"Sign-up failed: {ex.Message}";
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    // ── ECU detection ────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanDetectEcu))]
    private async Task DetectEcuAsync() => await RunDetectAsync(promptDevBin: true);

    /// <summary>
    /// Whether the Detect ECU button should also reveal the one-time nomination prompt.
    /// Only a user pressing the button does, and only for a dealer who is not an admin and
    /// has not nominated yet. Pure so the policy is testable.
    /// </summary>
    internal static bool ShouldPromptNominationAtDetect(
        bool userInitiatedDetect, bool isDealerOrAdmin, bool isAdmin, bool nominationAlreadySet)
        => userInitiatedDetect && isDealerOrAdmin && !isAdmin && !nominationAlreadySet;

    /// <summary>
    /// Whether the Detect ECU button should reveal the dev ECU source picker first.
    /// </summary>
    internal static bool ShouldPromptEcuSource(bool userInitiatedDetect, bool startupIsSimulated)
        => userInitiatedDetect && startupIsSimulated;

    /// <summary>
    /// Whether a detection must re-pin to the launch-time source before it runs. A launch
    /// that cannot choose its source is pinned to the source it started on.
    /// </summary>
    internal static bool MustRunOnStartupSource(bool canChooseSource, EcuSource current, EcuSource startup)
        => !canChooseSource && current != startup;

    /// <summary>
    /// Whether this launch's detection source is the SIMULATOR. Keyed on the launch-time
    /// source, which is pinned once and never written, deliberately NOT on the current one:
    /// a detection can flip the switch back to the hardware.
    /// </summary>
    private bool StartupEcuIsSimulated => EcuSourceSvc.Startup == EcuSource.Simulated;

    /// <summary>
    /// Whether the ECU source may be chosen at detection: only on a launch that started on
    /// the simulator.
    /// </summary>
    private bool CanChooseEcuSource => StartupEcuIsSimulated;

    /// <summary>
    /// Whether the source picker may offer the connected ECU: not when the programmer is a mock.
    /// </summary>
    private bool OffersHardwareEcu => !_config.GetValue<bool>("Features:UseMockProgrammer");

    /// <summary>
    /// Runs a detect cycle. <paramref name="promptDevBin"/> is the interactive trigger
    /// (the Detect button): it may open the nomination prompt and, in development, the ECU
    /// source picker. Programmatic re-detects pass <c>false</c> so they never open either.
    /// Returns <c>true</c> when detection actually ran, <c>false</c> when it never started -
    /// cancelled at a prompt, or the programmer was not ready.
    /// </summary>
    private async Task<bool> RunDetectAsync(bool promptDevBin)
    {
        // Only the button opens the prompt, and only for a dealer who is not an admin.
        // Automatic reads never do.
        if (ShouldPromptNominationAtDetect(promptDevBin, IsDealerOrAdmin, IsAdmin, _nominationSet)
            && !OpenNomination())
        {
            // Declining the nomination prompt cancels the detect before anything is read.
            return false;
        }

        // In development, the Detect button is where the tuner picks what it detects: a
        // bench bin, nothing, or the hardware. Not automatic reads, and not a launch on
        // hardware (see CanChooseEcuSource).
        if (ShouldPromptEcuSource(promptDevBin, StartupEcuIsSimulated)
            && _sp.GetService<IDevEcuSimulator>() is { } sim)
        {
            // A null pick means the operator cancelled the source picker, so nothing runs.
            var pick = _dialogs.PickDevBin(
                DevBinDefaults(), sim.HasBenchEcu, OffersHardwareEcu, EcuSourceSvc.Current);
            if (pick is null)
            {
                return false;
            }

            // Only the current source changes here. Startup stays as launched.
            EcuSourceSvc.Use(pick.UseHardware ? EcuSource.Hardware : EcuSource.Simulated);
            NotifyEcuSourceChanged();
            // The switch is left on Hardware when this returns.
            if (pick.UseHardware && !DeviceReady)
            {
                _prompt.Inform(
                    "The programmer is not ready, so the connected ECU cannot be read.\n\n" +
                    "Check the supply voltage and the programmer status shown on the device panel, " +
                    "or run this detect against a simulated ECU instead.",
                    "ECU not readable", PromptSeverity.Warning);
                return false;
            }

            if (!pick.UseHardware && pick.Bytes is { } bytes)
            {
                // Picking a file is what changes the simulated unit; no file keeps the current one.
                sim.LoadBenchBin(bytes);
            }
        }

        // A launch that cannot choose its source is pinned to the one it started on (see
        // CanChooseEcuSource). No-op when the switch is already right.
        if (MustRunOnStartupSource(CanChooseEcuSource, EcuSourceSvc.Current, EcuSourceSvc.Startup))
        {
            // Undoes a switch made earlier, so this launch reads only its launch-time source.
            EcuSourceSvc.Use(EcuSourceSvc.Startup);
            NotifyEcuSourceChanged();
        }

        // A stale Ready must not let a detect run on a programmer that has meanwhile gone
        // missing: re-check before committing to the read. Only a hardware read is blocked
        // on it; the simulator does not need the programmer.
        await _deviceSvc.ReconcileNowAsync();
        // ReconcileNowAsync refreshes readiness first, so this check sees the programmer's state
        // now, not the last poll.
        if (EcuSourceSvc.Current == EcuSource.Hardware && !DeviceReady)
        {
            _prompt.Inform(
                "The programmer is no longer ready, so the connected ECU cannot be read.\n\n" +
                "See the Device panel for the reason. Nothing was read.",
                "Device not ready", PromptSeverity.Warning);
            return false;
        }

        await RunDetectionCoreAsync(async ct => await _detection.StartAsync(ct));
        return true;
    }

    /// <summary>Runs a detection from a read that has already been taken.</summary>
    private Task RefreshDetectedEcuFromReadAsync(SecondDetectResult second) =>
        RunDetectionCoreAsync(ct => _detection.StartFromReadAsync(second, ct));

    /// <summary>
    /// Shared tail of every detection run: reset, progress overlay, error report, and the
    /// per-state prompts. A run from the write screen, or one ordered to reopen it, refreshes
    /// the picker afterwards.
    /// </summary>
    private async Task RunDetectionCoreAsync(Func<CancellationToken, Task> start)
    {
        // Capture before the reset: the flags decide whether the picker is refreshed below.
        var pickerFollows = _writeScreenActive || _reopenPickerAfterDetection;
        // Cleared before the run, so a reopen request applies to one detection only.
        _reopenPickerAfterDetection = false;

        // Begin and End bracket the run even when it throws.
        _flashState.Begin();
        try
        {
            // The old panel and commands are cleared before the run, so nothing from the previous
            // ECU stays enabled during it.
            DetectedEcuPanel.Reset();
            // A new detection may submit a lost record again.
            _lostRecordSent = false;
            OnPropertyChanged(nameof(DetectionStateMessage));
            OnPropertyChanged(nameof(IsUnknownEcuDetected));
            OnPropertyChanged(nameof(StatusBarEcuText));
            NotifyDetectionDependentCommands();
            PushNominationToDetection();

            await _dialogs.RunDetectionWithProgress(_detection, start);
        }
        finally
        {
            _flashState.End();
        }

        if (_detection.State == EcuDetectionState.Error)
        {
            _prompt.Inform($"Detection failed.\n\n{_detection.ErrorMessage}",
                "Detection Error", PromptSeverity.Warning);
        }

        // Follow-ups run in this order. The erased and unknown prompts, which end in
        // ClearDetection, come last.
        await MaybeRecoverLostRecordAsync();
        await MaybeSettleFreeReadAsync();
        await MaybePromptUnrecognisedAlnovexAsync();
        await MaybePromptErasedEcuAsync();
        await MaybePromptUnknownEcuAsync();

        // Re-open the write screen over the fresh detection, or close it when there is
        // nothing to write.
        if (pickerFollows)
        {
            // Runs after all the prompts, so the picker opens over whatever detection remains.
            await RefreshPickerForDetectionAsync();
        }
    }

    /// <summary>
    /// Re-opens the write screen over the fresh detection, or closes it when the read
    /// resolved to nothing that can be written or the picker does not open.
    /// </summary>
    private async Task RefreshPickerForDetectionAsync()
    {
        var modelId = _detection.Resolution?.EcuModelId;
        // No model or no write permission means there is nothing to pick, so the write screen
        // closes.
        if (modelId is null || !DetectedEcuPanel.Commands.CanWrite)
        {
            CloseWriteScreen();
            return;
        }

        using (EcuOperationScope())
        {
            // The picker opens inside an operation scope. If it does not open, the write screen
            // closes.
            if (!await OpenPickerAsync(true))
            {
                CloseWriteScreen();
            }
        }
    }

    /// <summary>
    /// An erased chip is not a new unit or an unsupported model: warn against treating it
    /// as one, which would issue a second licence key, and drop the detection.
    /// </summary>
    private Task MaybePromptErasedEcuAsync()
    {
        if (!_detection.ChipErased)
        {
            return Task.CompletedTask;
        }

        _prompt.Inform(
            "This ECU is ERASED: it reports no part number, no serial and no licence key.\n\n" +
            "That is the state a previous write leaves behind when it did not complete: it stopped after the " +
            "erase and before the image finished. The unit answers the programmer normally, but everything " +
            "identifying it is gone.\n\n" +
            "It is NOT a new unit, and it is NOT an unsupported model. Do not submit it to Talbetro as an " +
            "unknown ECU, and do not run a New Flash: that would issue a SECOND licence key for a unit that " +
            "already has one, and spend another credit.\n\n" +
            "Re-flash it with the tune and licence it was being written with. If that is not known, the " +
            "flash log held by Talbetro records the licence key of the write that was interrupted.",
            "Erased ECU", PromptSeverity.Warning);

        // The erased unit's detection is dropped, so no write command stays enabled for it.
        ClearDetection();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Talbetro can't tell what an unrecognised ECU is. Offer to read it and submit it to Talbetro
    /// so support can be added; either way the detection is cleared afterwards.
    /// </summary>
    private async Task MaybePromptUnknownEcuAsync()
    {
        if (_detection.State != EcuDetectionState.UnknownEcu)
        {
            return;
        }

        var model = _detection.UnknownModelNumber;
        // A blank or missing model number gets a generic heading instead of quoting it.
        var heading = string.IsNullOrWhiteSpace(model)
            ? "Action blocked: this ECU did not report a model number that could be read."
            : $"Action blocked: ECU model \"{model}\" isn't in the catalogue.";

        // No programmer: nothing can be read, so the submission must not be offered.
        if (!CanSubmitUnknownEcu())
        {
            // Only informs, because nothing can be read without the programmer.
            _prompt.Inform(
                $"{heading}\n\n" +
                $"Connect the programmer to identify this ECU and submit it to Talbetro so support can be added.",
                "Unknown ECU", PromptSeverity.Info);
            ClearDetection();
            return;
        }

        if (Confirm(
            $"{heading}\n\n" +
            $"Identify it and submit it to Talbetro so support can be added?\n\n" +
            $"• Nothing is written or flashed: this reads the ECU and sends it for identification.\n" +
            $"• Choose No to return to Detect with nothing read and nothing sent.",
            "Unknown ECU"))
        {
            await SubmitUnknownEcuAsync();
        }

        // Cleared whether the operator chose Yes or No.
        ClearDetection();
    }

    /// <summary>
    /// A detection that found the unit but not its record reads the ECU and submits it, once,
    /// when the programmer is ready (after waiting for the supply reading it may still lack).
    /// </summary>
    private async Task MaybeRecoverLostRecordAsync()
    {
        var resolution = _detection.Resolution;
        // Waits only when the programmer is unready solely because the supply voltage is still
        // unknown.
        if (ShouldWaitForSupplyReading(resolution, DeviceReadyOrSimulated, _deviceSvc.CurrentUnreadyReason))
            await WaitForSupplyReadingAsync();
        // At most one submission per detection. RunDetectionCoreAsync resets _lostRecordSent.
        if (_lostRecordSent || !ShouldSubmitLostRecord(resolution, DeviceReadyOrSimulated))
            return;

        LostRecordSubmitResult? recovery = null;
        // The resolution is non-null here because ShouldSubmitLostRecord requires a recordless
        // recovery.
        var submitted = await ExecuteReadWithProgressAsync(async (progress, ct) =>
            recovery = await _flashService.SubmitLostRecordAsync(
                _deviceSvc.ProgrammerDeviceId, progress, ct, resolution!.MelvarioBaseId,
                unverifiableKey: resolution.Status == EcuStatus.Unverifiable),
            "Read and Submit to Talbetro");
        // The flag is set only after a completed submission with a result, so a failed one leaves
        // it clear.
        if (!submitted || recovery is null)
            return;
        _lostRecordSent = true;
        OnPropertyChanged(nameof(DetectionStateMessage));
        _prompt.Inform(recovery.Message, "Read and Submit to Talbetro");
    }

    /// <summary>True when a dealer or admin reads an ECU whose resolution names an earlier write left open waiting for a read.</summary>
    internal static bool ShouldSettleFreeRead(ResolveEcuResponse? resolution, bool isDealerOrAdmin) =>
        isDealerOrAdmin && resolution?.AwaitingFreeReadSubmissionId is not null;

    /// <summary>
    /// When Talbetro left an earlier write on this ECU open, waiting for a read, this read tries
    /// to settle it using the audit block read from the chip. Automatic, so no dialog is owed
    /// before it.
    /// </summary>
    private async Task MaybeSettleFreeReadAsync()
    {
        if (!ShouldSettleFreeRead(_detection.Resolution, IsDealerOrAdmin))
        {
            return;
        }

        // Non-null is guaranteed by ShouldSettleFreeRead above.
        var closedId = _detection.Resolution!.AwaitingFreeReadSubmissionId!.Value;
        // Sent with no cancellation token, so it runs to completion or failure.
        var close = await _flashService.SettleFreeReadAsync(
            closedId, _detection.DetectedAuditBlockHex, default);

        // No answer (network gone) reads as "still open".
        if (close is null || close.Resolution != "write_confirmed_good")
        {
            _prompt.Inform(
                "Talbetro had left an earlier write on this ECU open, waiting for a read. This read " +
                "could not settle it automatically; Talbetro can settle it by hand. The ECU stays " +
                "locked until then.",
                "Earlier write not settled", PromptSeverity.Warning);
            return;
        }

        // Reached only for the "write_confirmed_good" resolution.
        _prompt.Inform(
            "Talbetro had left an earlier write on this ECU open, waiting for a read. This read " +
            "settled it: the audit block on the chip authenticates, so the write is confirmed " +
            "GOOD and the record now shows the tune that was written. Detect again to continue.",
            "Earlier write settled", PromptSeverity.Info);
    }

    /// <summary>
    /// True when the resolution found the unit but no record for it, in one of the statuses a
    /// lost record is recovered from.
    /// </summary>
    internal static bool IsRecordlessRecovery(ResolveEcuResponse? resolution) =>
        resolution is not null
        && resolution.Ecu is null
        && resolution.Status is EcuStatus.LostRecord or EcuStatus.Unverifiable;

    /// <summary>
    /// The device must be ready or simulated, since the recovery reads the ECU.
    /// </summary>
    internal static bool ShouldSubmitLostRecord(ResolveEcuResponse? resolution, bool deviceReady) =>
        deviceReady && IsRecordlessRecovery(resolution);

    /// <summary>
    /// Whether a recordless recovery should wait for the supply to be read before it decides,
    /// rather than being decided by a programmer that is not ready only because of that.
    /// </summary>
    internal static bool ShouldWaitForSupplyReading(
        ResolveEcuResponse? resolution, bool deviceReady, DeviceUnreadyReason reason) =>
        !deviceReady && IsRecordlessRecovery(resolution) && reason == DeviceUnreadyReason.VoltageUnknown;

    private async Task WaitForSupplyReadingAsync()
    {
        try
        {
            // One reconcile up front. The loop below then only watches state.
            await _deviceSvc.ReconcileNowAsync();
        }
        catch
        {
            // A failed reconcile leaves the poll below to decide.
        }

        // Polls until the programmer is ready, the unready reason changes, or SupplyReadingWait
        // has passed. It returns without an error either way.
        var deadline = DateTimeOffset.UtcNow + SupplyReadingWait;
        while (!DeviceReadyOrSimulated
               && _deviceSvc.CurrentUnreadyReason == DeviceUnreadyReason.VoltageUnknown
               && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(SupplyReadingPoll);
        }
    }

    /// <summary>
    /// A Alnovex/WRT key that Talbetro has not mapped to a tune, or that another unit has already
    /// adopted: offer, once per key, to send the read to Talbetro for review. Nothing is written.
    /// </summary>
    private async Task MaybePromptUnrecognisedAlnovexAsync()
    {
        var key = _detection.DetectedEcu?.AlnovexKeyHex;
        var deviceReady = DeviceReadyOrSimulated;
        if (!ShouldPromptUnrecognisedAlnovex(_detection.Resolution, key, deviceReady))
        {
            return;
        }

        // Add returns false for a key already seen. The key is recorded before the question, so
        // answering No also suppresses later prompts for it.
        if (!_promptedAlnovexKeys.Add(key!))
        {
            return;
        }

        var duplicateKey = _detection.Resolution!.DuplicateAlnovexKey;
        var message = duplicateKey
            ? "This ECU's Alnovex/WRT key has already been adopted into MELVARIO by another unit.\n\n" +
              "Send it to Talbetro for review now? This reads the ECU and submits its data with the Alnovex/WRT key. " +
              "Nothing is written or flashed and no credit is used: an admin reviews the two units and decides " +
              "whether to recognise this one or reject it.\n\n" +
              "Choose No to handle it yourself: you can still flash it as a new ECU (which consumes a credit), " +
              "or submit it later."
            : "This is an unrecognised Alnovex/WRT ECU. Talbetro hasn't mapped it to a tune yet.\n\n" +
              "Send it to Talbetro for recognition now? This reads the ECU and submits its data with the Alnovex/WRT key. " +
              "Nothing is written or flashed and no licence is granted: an admin maps the unit to a tune, after " +
              "which it can be adopted with a New Flash.\n\n" +
              "Choose No to handle it yourself (New Flash, or Read and Submit later).";

        // Answering No leaves the detection as it is. New Flash and later submission stay
        // available.
        if (!_prompt.Confirm(
            message,
            duplicateKey ? "Duplicate Alnovex/WRT Key" : "Unrecognised Alnovex ECU",
            null))
        {
            return;
        }

        await SubmitAlnovexRecognitionAsync(key!, _detection.Resolution.ModelNumber);
    }

    internal static bool ShouldPromptUnrecognisedAlnovex(
        ResolveEcuResponse? resolution, string? alnovexKeyHex, bool deviceReady) =>
        deviceReady && NeedsAlnovexWriteDecision(resolution, alnovexKeyHex);
}
