/*
 * The view model gathers an owner nomination in one of three modes, checks it locally and posts it
 * to the API. Changing the mode clears any lookup and confirm state. Existing mode needs a
 * successful account lookup by email before confirm is allowed, and Inline mode needs a first name
 * and a well-formed email. ConfirmAsync builds a request shaped by the mode. On success it stores
 * the parsed response in Result and calls CloseAction(true); otherwise it sets ConfirmError.
 * Computed flags such as CanConfirm are plain getters, so their change notifications are raised by
 * hand whenever an input changes.
 */
using System.Net;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Validation;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Drives the inline <c>NominateOwnerDialog</c>.
/// <para>
/// <b>Three modes:</b>
/// </para>
/// <list type="bullet">
///   <item><b>Self</b> – the authenticated user becomes the vehicle owner.</item>
///   <item><b>Existing</b> – operator types an existing customer email; the dialog calls
///         <c>GET /api/v1/accounts/lookup</c> and shows the resolved display name before the
///         operator confirms <c>POST /api/v1/ecu/nominate { mode: 'existing', existingAccountId }</c>.</item>
///   <item><b>Inline</b> – operator types a new customer (FirstName, LastName?, Email). Server
///         mints a fresh Account + sends an activation invite + stamps the ECU.</item>
/// </list>
/// </summary>
public partial class NominationDialogViewModel : ObservableObject
{
    private readonly IHttpClientFactory _httpFactory;
    private NominationMode _mode;

    public NominationMode Mode
    {
        get => _mode;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications and the reset in OnModeChanged run only on a real mode change.
            if (SetProperty(ref _mode, value))
            {
                OnPropertyChanged(nameof(ShowExisting));
                OnPropertyChanged(nameof(ShowInline));
                OnPropertyChanged(nameof(IsSelfMode));
                OnPropertyChanged(nameof(IsExistingMode));
                OnPropertyChanged(nameof(IsInlineMode));
                OnPropertyChanged(nameof(CanConfirm));
                OnModeChanged(value);
            }
        }
    }

    public bool IsSelfMode
    {
        get => Mode == NominationMode.Self;
        // These setters act only on true, so unchecking one radio option never changes the mode;
        // the option being checked sets it. For example, IsInlineMode = true sets Mode to Inline,
        // which raises change events for all three flags.
        set { if (value) Mode = NominationMode.Self; }
    }

    public bool IsExistingMode
    {
        get => Mode == NominationMode.Existing;
        set { if (value) Mode = NominationMode.Existing; }
    }

    public bool IsInlineMode
    {
        get => Mode == NominationMode.Inline;
        set { if (value) Mode = NominationMode.Inline; }
    }

    /// <summary>
    /// Besides refreshing CanLookup, every change also runs OnLookupEmailChanged, which discards
    /// the previous lookup result.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLookup))]
    private string lookupEmail = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLookedUp))]
    private string? lookedUpName;

    /// <summary>
    /// This is the id sent in Existing mode. It is set together with LookedUpName, but CanConfirm
    /// checks only the name.
    /// </summary>
    [ObservableProperty]
    private Guid? lookedUpAccountId;

    [ObservableProperty] private bool isLooking;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLookupError))]
    private string? lookupError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLookupWarning))]
    private string? lookupWarning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string inlineFirstName = "";
    /// <summary>
    /// The last name is optional: it does not affect CanConfirm, and ConfirmAsync sends it as null
    /// when blank.
    /// </summary>
    [ObservableProperty] private string inlineLastName = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(InlineEmailError))]
    [NotifyPropertyChangedFor(nameof(HasInlineEmailError))]
    private string inlineEmail = "";

    /// <summary>Validation message if any, else null. Drives helper text under the
    /// Email field. Confirm is enabled whenever first name is present and email shape
    /// is valid; server-side rules still run on submit.</summary>
    public string? InlineEmailError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(InlineEmail))
            {
                return null; // empty is owned by CanConfirm; no error toast
            }
            // The check uses the trimmed value, the same value ConfirmAsync sends, so surrounding
            // spaces alone never produce an error.
            return EmailRules.IsValid(InlineEmail.Trim())
                ? null
                : "Enter a valid email address, for example name@example.com.";
        }
    }

    public bool HasInlineEmailError => InlineEmailError is not null;
    public bool ShowExisting => Mode == NominationMode.Existing;
    public bool ShowInline => Mode == NominationMode.Inline;
    public bool HasLookedUp => LookedUpName is not null;
    public bool HasLookupError => LookupError is not null;
    public bool HasLookupWarning => LookupWarning is not null;

    public bool CanLookup => !IsLooking && !string.IsNullOrWhiteSpace(LookupEmail);
    /// <summary>
    /// Self needs nothing more, and Existing needs a resolved lookup. Inline needs both a non-blank
    /// first name and a valid trimmed email, so a blank first name gives false whatever the email
    /// is.
    /// </summary>
    public bool CanConfirm => Mode switch
    {
        NominationMode.Self => true,
        NominationMode.Existing => HasLookedUp,
        NominationMode.Inline => !string.IsNullOrWhiteSpace(InlineFirstName)
                              && EmailRules.IsValid(InlineEmail?.Trim()),
        _ => false,
    };

    /// <summary>
    /// Stays null until a confirm succeeds. It is assigned before CloseAction runs, so the host can
    /// read it once the dialog closes.
    /// </summary>
    public NominateOwnerResponse? Result { get; private set; }
    /// <summary>
    /// Supplied by the host; this class invokes it only with true, after a successful nomination.
    /// </summary>
    public Action<bool>? CloseAction { get; set; }

    public NominationDialogViewModel(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    private void OnModeChanged(NominationMode value)
    {
        // On switching to Existing with an empty lookup field, the inline email is copied over so
        // the operator need not retype it. Setting LookupEmail also triggers OnLookupEmailChanged.
        if (value == NominationMode.Existing
            && string.IsNullOrWhiteSpace(LookupEmail)
            && !string.IsNullOrWhiteSpace(InlineEmail))
        {
            LookupEmail = InlineEmail!.Trim();
        }
        // Clears results and errors from the previous mode, so a resolved account never carries
        // over. A copied email must still be looked up again.
        LookupError = null;
        LookupWarning = null;
        ConfirmError = null;
        LookedUpName = null;
        LookedUpAccountId = null;
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>When the lookup email changes, the account looked up for the previous one no longer applies.</summary>
    partial void OnLookupEmailChanged(string value)
    {
        // Clearing the name makes HasLookedUp false, which keeps Existing confirm disabled until a
        // new lookup succeeds.
        LookedUpName = null;
        LookedUpAccountId = null;
        LookupWarning = null;
        OnPropertyChanged(nameof(CanConfirm));
    }

    [RelayCommand]
    private async Task LookupAsync()
    {
        // The command has no CanExecute attached, so a blank email is rejected here.
        if (string.IsNullOrWhiteSpace(LookupEmail)) return;
        // Earlier results are cleared before the request, so a failed lookup leaves no stale
        // account id behind.
        IsLooking = true;
        LookupError = null;
        LookupWarning = null;
        LookedUpName = null;
        LookedUpAccountId = null;
        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            var resp = await client.GetAsync($"api/v1/accounts/lookup?allowUnverified=true&email={Uri.EscapeDataString(LookupEmail.Trim())}");
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<AccountLookupResponse>();
                // A null body would throw here; the catch below reports that as an error message.
                LookedUpName = result!.DisplayName;
                LookedUpAccountId = result.AccountId;
                // An unverified account still resolves and enables confirm; only a warning is
                // shown.
                if (!result.EmailVerified)
                {
                    LookupWarning = "This customer hasn't verified their email yet. The ECU will still be assigned to them, but they can't sign in to the portal until they open their activation link.";
                }
                OnPropertyChanged(nameof(CanConfirm));
            }
            else if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                LookupError = "No MELVARIO account found with that email address.";
            }
            else
            {
                // For any other status, the server's message is used if ApiErrorReader finds one.
                // Otherwise the fallback uses the enum name, e.g. "Lookup failed (BadRequest).".
                var serverMessage = await ApiErrorReader.MessageAsync(resp, $"Lookup failed ({resp.StatusCode}).");
                LookupError = serverMessage;
            }
        }
        catch (Exception ex)
        {
            // Network and JSON failures become a visible lookup error instead of escaping the
            // command.
            LookupError = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so the busy flag never stays set after a failure.
            IsLooking = false;
        }
    }

    [ObservableProperty] private bool isConfirming;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfirmError))]
    private string? confirmError;

    public bool HasConfirmError => ConfirmError is not null;

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Re-checked here because the command is not tied to CanConfirm.
        if (!CanConfirm) return;
        IsConfirming = true;
        ConfirmError = null;
        try
        {
            var client = _httpFactory.CreateClient("melvario-api");
            // Arguments are mode, account id, email, first name and last name. Only the fields
            // used by the chosen mode are non-null.
            var request = Mode switch
            {
                NominationMode.Self => new NominateOwnerRequest("self", null, null, null, null),
                NominationMode.Existing => new NominateOwnerRequest("existing", LookedUpAccountId, null, null, null),
                NominationMode.Inline => new NominateOwnerRequest(
                    "inline",
                    null,
                    InlineEmail!.Trim(),
                    InlineFirstName.Trim(),
                    string.IsNullOrWhiteSpace(InlineLastName) ? null : InlineLastName.Trim()),
                _ => throw new InvalidOperationException(),
            };
            var resp = await client.PostAsJsonAsync("api/v1/ecu/nominate", request);
            if (!resp.IsSuccessStatusCode)
            {
                // The mode is passed along so that a 409 can be reworded for Inline nominations.
                var serverMessage = await NominationErrorAsync(resp, Mode);
                ConfirmError = serverMessage;
                // Returning without calling CloseAction keeps the dialog open so the operator can
                // correct the input.
                return;
            }
            // Result can still be null if the body is empty; the dialog closes with true
            // regardless.
            Result = await resp.Content.ReadFromJsonAsync<NominateOwnerResponse>();
            CloseAction?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Exceptions keep the dialog open and show their message under a fixed prefix.
            ConfirmError = $"Nomination failed: {ex.Message}";
        }
        finally
        {
            IsConfirming = false;
        }
    }

    /// <summary>
    /// Reads a nomination failure response and returns a non-developer-facing message. A 409 on
    /// an Inline nomination means "that email already belongs to a different account" —
    /// surfaced as a prompt the operator can act on rather than "(409)" + a server message meant
    /// for logs.
    /// </summary>
    private static async Task<string> NominationErrorAsync(HttpResponseMessage resp, NominationMode mode)
    {
        var code = (int)resp.StatusCode;
        // Unlike the lookup fallback, this fallback uses the numeric code, e.g. "Nomination failed
        // (500).".
        var serverMessage = await ApiErrorReader.MessageAsync(resp, $"Nomination failed ({(int)resp.StatusCode}).");
        return DescribeNominationError(code, mode, serverMessage);
    }

    /// <summary>
    /// A pure mapping that can be tested without HTTP. For example, (409, Inline, msg) returns the
    /// fixed prompt, while (409, Existing, msg) returns msg unchanged.
    /// </summary>
    internal static string DescribeNominationError(int statusCode, NominationMode mode, string serverMessage)
    {
        if (statusCode == 409 && mode == NominationMode.Inline)
        {
            return "This email address already exists. Use a different email address for a New Customer, or use \"Existing Customer\" to use the entered email address.";
        }
        return serverMessage;
    }
}
