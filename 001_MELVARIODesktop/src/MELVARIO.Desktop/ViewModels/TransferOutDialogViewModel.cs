using System.Net;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.Transfer;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Drives the dealer "Transfer ECU" dialog. Step 1 looks the recipient account up by
/// email. If that account doesn't exist yet, the dealer can create it inline by typing
/// the recipient's name. Creation POSTs to <c>accounts/dealer/create-customer-account</c>.
/// Step 2 is the read-only confirmation panel plus the authority acknowledgement. It is
/// confirmed via POST <c>transfer/push</c> → <c>/acknowledge</c> → <c>/route</c>. If the
/// recipient's account is already at its ECU limit, Talbetro's <c>/route</c> sends the
/// transfer for approval. The result message then says it went for approval rather
/// than completed.
/// </summary>
public partial class TransferOutDialogViewModel : ObservableObject
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly Guid _licenceKey;

    [ObservableProperty] private string _ecuInfo = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string? _notes;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LookupDone))]
    private string? _lookedUpName;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanLookup))]
    private bool _isLooking;
    [ObservableProperty] private bool _isTransferring;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    // Inline "create a customer account" flow (shown when the email lookup says the
    // account doesn't exist yet). Only the recipient's name is typed: first name is
    // required and last name is optional.
    [ObservableProperty] private bool _showCreateNew;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreateCustomer))]
    private string _newFirstName = "";
    [ObservableProperty] private string _newLastName = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreateCustomer))]
    private bool _isCreating;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCreateError))]
    private string? _createError;

    // When the dealer creates a brand-new account inline, remember it so the result
    // message can say that a claim link was emailed to the recipient.
    private bool _isNewCustomer;

    // Non-blocking advisory shown after an email lookup that hit a PENDING (email
    // unverified) account. The lookup here is issued with allowUnverified=true so the
    // dealer can still transfer to such an account. The recipient stays
    // Pending until they verify; this is signalled here rather than blocking the
    // transfer. Null when the account is verified.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRecipientWarning))]
    private string? _recipientWarning;
    public bool HasRecipientWarning => RecipientWarning is not null;

    /// <summary>The legal acknowledgement text sent with the transfer acknowledgement.
    /// Shown on the confirmation checkbox and included verbatim on Confirm.</summary>
    public string AcknowledgementText =>
        "I confirm this transfer. Ownership of the ECU and its licence will move to the recipient account, and this cannot be undone by me. I confirm I have the authority to transfer this ECU.";

    public bool LookupDone => LookedUpName is not null;
    public bool HasError => Error is not null;
    public bool HasCreateError => CreateError is not null;
    public bool CanLookup => !IsLooking && !string.IsNullOrWhiteSpace(Email);
    public bool CanCreateCustomer => !IsCreating && !string.IsNullOrWhiteSpace(NewFirstName) && !string.IsNullOrWhiteSpace(Email);

    /// <summary>Set by the host so the dialog can close itself.</summary>
    public Action<bool>? CloseAction { get; set; }

    /// <summary>The result text shown on the dealer dashboard, set on success.</summary>
    public string? ResultMessage { get; private set; }

    /// <summary>True when the transfer went to Talbetro for approval rather than completing.</summary>
    public bool IsPendingReview { get; private set; }

    public TransferOutDialogViewModel(IHttpClientFactory httpFactory, Guid licenceKey, string ecuModel, string engine)
    {
        _httpFactory = httpFactory;
        _licenceKey = licenceKey;
        EcuInfo = ecuModel;
    }

    [RelayCommand]
    private async Task LookupAsync()
    {
        if (string.IsNullOrWhiteSpace(Email)) return;
        // Clears every result of a previous lookup before the request, so a failed lookup never
        // leaves an old name, warning or create prompt on screen. With LookedUpName null,
        // ConfirmAsync returns without doing anything.
        IsLooking = true; LookedUpName = null; Error = null; RecipientWarning = null;
        // Reset so that looking up an existing account after an inline create doesn't claim in the
        // result message that a new account was made.
        ShowCreateNew = false; CreateError = null; _isNewCustomer = false;
        try
        {
            // allowUnverified: after a prior create-customer-account, the recipient stays
            // Pending until they verify the email, so we surface them (with an advisory)
            // instead of hiding them as if they didn't exist.
            var resp = await _httpFactory.CreateClient("melvario-api")
                .GetAsync($"api/v1/accounts/lookup?allowUnverified=true&email={Uri.EscapeDataString(Email.Trim())}");
            if (resp.IsSuccessStatusCode)
            {
                var hit = await resp.Content.ReadFromJsonAsync<AccountLookupResponse>();
                // A 2xx response is taken to carry a body. A null body throws here and ends up in
                // the catch as Error text.
                LookedUpName = hit!.DisplayName;
                if (!hit.EmailVerified)
                    RecipientWarning = "This account hasn't verified their email yet. The transfer will be sent, but they can't accept it until they open their activation link.";
                OnPropertyChanged(nameof(LookupDone));
            }
            else if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // The account doesn't exist — offer to create it right here.
                ShowCreateNew = true;
            }
            else if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                // The account exists but cannot receive a transfer. Surface the API's
                // reason rather than hiding it.
                Error = await ApiErrorReader.MessageAsync(resp, "The account cannot receive transfers at this time.");
            }
            else Error = $"Lookup failed ({resp.StatusCode}).";
        }
        catch (Exception ex) { Error = $"Error: {ex.Message}"; }
        finally { IsLooking = false; }
    }

    [RelayCommand]
    private async Task CreateCustomerAsync()
    {
        // The command has no CanExecute, so the same rule as the button binding is enforced here.
        if (!CanCreateCustomer) return;
        IsCreating = true; CreateError = null; Error = null;
        try
        {
            var http = _httpFactory.CreateClient("melvario-api");
            // Every field is trimmed. A blank last name is sent as null, never as an empty string.
            var req = new CreateInlineCustomerRequest(
                Email.Trim(),
                NewFirstName.Trim(),
                string.IsNullOrWhiteSpace(NewLastName) ? null : NewLastName.Trim());

            var resp = await http.PostAsJsonAsync("api/v1/accounts/dealer/create-customer-account", req);
            if (resp.IsSuccessStatusCode)
            {
                var created = await resp.Content.ReadFromJsonAsync<DealerCustomerDto>();
                LookedUpName = created!.DisplayName;
                _isNewCustomer = true;        // remembered for the result message
                ShowCreateNew = false;        // hand back to the "found" state
                OnPropertyChanged(nameof(LookupDone));
            }
            else if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                // A 409 is read as the email already being taken, and the API's message is not
                // shown.
                CreateError = "An account with this email already exists — look it up instead.";
            }
            else
            {
                var msg = await ApiErrorReader.MessageAsync(resp, $"Could not create customer ({resp.StatusCode}).");
                CreateError = msg;
            }
        }
        catch (Exception ex) { CreateError = $"Error: {ex.Message}"; }
        finally { IsCreating = false; }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // A transfer needs a recipient that was found or created since the email last changed,
        // because OnEmailChanged nulls LookedUpName.
        if (string.IsNullOrWhiteSpace(Email) || LookedUpName is null) return;
        IsTransferring = true; Error = null;
        try
        {
            var http = _httpFactory.CreateClient("melvario-api");
            // Blank notes go as null.
            var notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            var recipientEmail = Email.Trim();
            var pushReq = new PushTransferRequest(
                _licenceKey,
                recipientEmail,
                notes,
                null);

            // Legal-first ordering: the dashboard already shows the read-only detail
            // panel; now push, acknowledge (legally binding), and only then route.
            // A failure at any step aborts before the route.
            var pushResp = await http.PostAsJsonAsync("api/v1/transfer/push", pushReq);
            // A failed push stops here: nothing has been acknowledged, and the dialog stays open
            // showing Error.
            if (!pushResp.IsSuccessStatusCode)
            {
                var msg = await ApiErrorReader.MessageAsync(pushResp, $"Transfer failed ({pushResp.StatusCode}).");
                Error = msg;
                return;
            }
            var push = await pushResp.Content.ReadFromJsonAsync<PushTransferResponse>();

            var ackResp = await http.PostAsJsonAsync(
                $"api/v1/transfer/{push!.TransferId}/acknowledge",
                new TransferAckRequest(AcknowledgementText));
            // Route needs the AcknowledgementId that this step returns, so a failed
            // acknowledgement always prevents routing.
            if (!ackResp.IsSuccessStatusCode)
            {
                var msg = await ApiErrorReader.MessageAsync(ackResp, "Could not record the transfer acknowledgement.");
                Error = msg;
                return;
            }
            var ack = await ackResp.Content.ReadFromJsonAsync<TransferAckResponse>();

            var resp = await http.PostAsJsonAsync(
                $"api/v1/transfer/{push.TransferId}/route",
                new RouteTransferRequest(ack!.AcknowledgementId));
            if (!resp.IsSuccessStatusCode)
            {
                var msg = await ApiErrorReader.MessageAsync(resp, "Could not complete the transfer.");
                Error = msg;
                return;
            }
            var route = await resp.Content.ReadFromJsonAsync<RouteTransferResponse>();

            // If the recipient is already at their ECU limit, Talbetro routes the transfer
            // for approval instead of completing it.
            var done = route!.Outcome == "completed";
            var newHint = _isNewCustomer ? " A new account was created for them and a claim link was emailed so they can sign in." : "";
            // IsPendingReview and ResultMessage are set before CloseAction, so the host can read
            // them once the dialog closes.
            IsPendingReview = !done;
            ResultMessage = done
                ? $"Transfer complete — {LookedUpName} now owns this ECU.{newHint}"
                : route.RecipientOverCap
                    ? $"{LookedUpName} is at their ECU limit, so the transfer was sent to Talbetro for approval."
                    : "The transfer was sent to Talbetro for approval.";
            // Only the full push → acknowledge → route success closes the dialog. Every failure
            // path returns earlier and keeps it open.
            CloseAction?.Invoke(true);
        }
        catch (Exception ex) { Error = $"Error: {ex.Message}"; }
        finally { IsTransferring = false; }
    }

    /// <summary>When the email changes, the previous lookup result, its warning and the create error are no longer valid.</summary>
    partial void OnEmailChanged(string value)
    {
        // Runs only when the value actually changes, which here means on each edit. Any edit after
        // a lookup therefore requires a new lookup before Confirm.
        LookedUpName = null;
        RecipientWarning = null;
        ShowCreateNew = false;
        CreateError = null;
        _isNewCustomer = false;
        OnPropertyChanged(nameof(LookupDone));
        // Email carries no NotifyPropertyChangedFor, so the two properties derived from it are
        // raised by hand here.
        OnPropertyChanged(nameof(CanLookup));
        OnPropertyChanged(nameof(CanCreateCustomer));
    }
}
