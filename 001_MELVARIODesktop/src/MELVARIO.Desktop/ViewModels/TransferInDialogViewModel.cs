using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.Transfer;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// A receiving-account selection: a mapped account (<see cref="TransferRecipient.AccountId"/>),
/// "Self" (both null), or — at Initiate Transfer — a customer still being set up
/// (<see cref="TransferRecipient.IsPendingInline"/>, no backend account yet).
/// </summary>
public record TransferRecipient(Guid? AccountId, string DisplayName, bool IsSelf, bool IsPendingInline = false);

/// <summary>
/// Receiving-org view: the receiver enters the outbound-issued licence key,
/// nominates an account "Self" or a named customer (and can reassign it later),
/// adds optional notes, and confirms. On confirm it calls
/// POST api/v1/transfer/pull, then POST api/v1/transfer/{id}/acknowledge
/// with the acknowledgement text, then POST api/v1/transfer/{id}/route.
/// </summary>
public partial class TransferInDialogViewModel : ObservableObject
{
    private readonly IHttpClientFactory _httpFactory;
    // Resolves the customer lookup dialog; returns the selected recipient or null on cancel.
    private readonly Func<TransferRecipient?>? _onChangeRecipient;
    private Guid? _nominatedAccountId;   // null = Self
    private bool _recipientIsSelf;
    // True when the nominated customer was created inline at Initiate Transfer and
    // has no backend account yet; materialised on confirm.
    private bool _recipientIsPendingInline;
    // Creates the customer account and returns its id, or null on failure
    // (supplied by Initiate Transfer's view). Null when never needed.
    private readonly Func<Task<Guid?>>? _materialiseRecipient;

    [ObservableProperty] private string _licenceKey = "";
    [ObservableProperty] private string? _notes;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ConfirmPrompt))]
    private string _recipientName = "Self";
    [ObservableProperty] private bool _canChangeRecipient;
    [ObservableProperty] private bool _isTransferring;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? _error;

    public bool HasError => Error is not null;

    /// <summary>
    /// The message confirmed on Step 2.
    /// </summary>
    public string ConfirmPrompt => "Transfer this ECU to " + RecipientName + "?";

    public string AcknowledgementText =>
        "I confirm taking ownership of this ECU. Ownership of the ECU and its licence will move to the receiving account.";

    public Action<bool>? CloseAction { get; set; }
    public string? ResultMessage { get; private set; }

    /// <param name="onChangeRecipient">
    /// Resolves the customer lookup dialog (returns null on cancel). Wired by the
    /// view as the reassignment seam; <see cref="ChangeRecipient"/> applies the selection.
    /// </param>
    public TransferInDialogViewModel(
        IHttpClientFactory httpFactory,
        Guid? nominatedAccountId,
        string nominatedAccountName,
        Guid? licenceKey = null,
        bool canChangeRecipient = false,
        Func<TransferRecipient?>? onChangeRecipient = null,
        bool recipientIsPendingInline = false,
        Func<Task<Guid?>>? materialiseRecipient = null)
    {
        _httpFactory = httpFactory;
        _nominatedAccountId = nominatedAccountId;
        _onChangeRecipient = onChangeRecipient;
        _materialiseRecipient = materialiseRecipient;
        _recipientIsPendingInline = recipientIsPendingInline;
        CanChangeRecipient = canChangeRecipient;
        // null/absent leaves the licence key blank.
        if (licenceKey.HasValue) LicenceKey = licenceKey.Value.ToString();
        // A blank or whitespace name means Self, whatever nominatedAccountId holds.
        _recipientIsSelf = string.IsNullOrWhiteSpace(nominatedAccountName);
        RecipientName = _recipientIsSelf ? "Self" : nominatedAccountName.Trim();
    }

    /// <summary>
    /// Opens the customer lookup dialog (via <c>_onChangeRecipient</c>); a
    /// selection re-nominates the recipient in place.
    /// </summary>
    [RelayCommand]
    private void ChangeRecipient()
    {
        var selected = _onChangeRecipient?.Invoke();
        // Also returns when no lookup delegate was supplied, leaving the current recipient
        // unchanged.
        if (selected is null) return;              // dialog cancelled (Esc)

        // All three flags are replaced together so a previous pending-inline state cannot carry
        // over to the new recipient.
        _nominatedAccountId = selected.AccountId;
        _recipientIsSelf = selected.IsSelf;
        _recipientIsPendingInline = selected.IsPendingInline;
        RecipientName = selected.DisplayName;
    }

    /// <summary>
    /// Materialises a deferred-creation ("Will be set up") customer account when
    /// this transfer confirms, so a failure stays on the page with
    /// <see cref="Error"/> set. Returns false when the account cannot be created
    /// (Error is then set).
    /// </summary>
    private async Task<bool> MaterialiseRecipientIfPendingAsync()
    {
        // Self and already-mapped accounts need no creation and pass straight through.
        if (!_recipientIsPendingInline) return true;

        if (_materialiseRecipient is null)
        {
            Error = "This ECU can't be transferred in to a customer who hasn't been created yet.";
            return false;
        }

        var materialisedId = await _materialiseRecipient();
        if (materialisedId is null)
        {
            // The materialise delegate owns the real failure message; make sure
            // a vague create failure still surfaces something actionable here.
            Error ??= $"Could not create the customer account for {RecipientName}.";
            return false;
        }

        _nominatedAccountId = materialisedId;
        // Clearing the flag means a retry after a later step fails reuses this id instead of
        // creating the account a second time.
        _recipientIsPendingInline = false;
        return true;
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Cleared first so HasError reflects only this attempt.
        Error = null;

        // Trimmed so pasted surrounding whitespace still parses. Nothing is sent when parsing
        // fails.
        if (!Guid.TryParse(LicenceKey.Trim(), out var licenceKey))
        {
            Error = "Licence Key must be a valid GUID."; return;
        }

        IsTransferring = true;
        try
        {
            // Runs only after the licence key has parsed, so a mistyped key never creates a
            // customer account. It sits inside the try so that IsTransferring is reset on failure.
            if (!await MaterialiseRecipientIfPendingAsync()) return;

            var http = _httpFactory.CreateClient("melvario-api");

            // 1. Pull — drop off at nominated account (or Self).
            var notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            var pullResp = await http.PostAsJsonAsync("api/v1/transfer/pull",
                new PullTransferRequest(licenceKey, _nominatedAccountId, notes));
            if (!pullResp.IsSuccessStatusCode)
            {
                Error = await ApiErrorReader.MessageAsync(pullResp,
                    $"Transfer request failed ({(int)pullResp.StatusCode}).");
                return;
            }
            var pull = await pullResp.Content.ReadFromJsonAsync<PullTransferResponse>();

            // 2. Acknowledge — drop-off confirmed with the acknowledgement wording.
            var ackResp = await http.PostAsJsonAsync(
                $"api/v1/transfer/{pull!.TransferId}/acknowledge",
                new TransferAckRequest(AcknowledgementText));
            // The pull has already succeeded when this fails. A retry starts again from the pull
            // step.
            if (!ackResp.IsSuccessStatusCode)
            {
                Error = await ApiErrorReader.MessageAsync(ackResp,
                    "Could not record the transfer acknowledgement.");
                return;
            }
            var ack = await ackResp.Content.ReadFromJsonAsync<TransferAckResponse>();

            // 3. Route — proceed on the signed acknowledgement.
            var routeResp = await http.PostAsJsonAsync(
                $"api/v1/transfer/{pull!.TransferId}/route",
                new RouteTransferRequest(ack!.AcknowledgementId));
            if (!routeResp.IsSuccessStatusCode)
            {
                Error = await ApiErrorReader.MessageAsync(routeResp,
                    "Could not complete the transfer.");
                return;
            }
            var route = await routeResp.Content.ReadFromJsonAsync<RouteTransferResponse>();

            // Self gets the "you now own" wording rather than a name.
            var recipient = _recipientIsSelf ? null : RecipientName;
            // Any outcome other than "completed" is reported as awaiting approval.
            // RecipientOverCap only chooses the wording.
            ResultMessage = route!.Outcome == "completed"
                ? (recipient is null
                    ? "Transfer In complete — you now own this ECU."
                    : $"Transfer In complete — {recipient} now owns this ECU.")
                : route.RecipientOverCap
                    ? "The receiving account is at its ECU limit, so the transfer was sent to Talbetro for approval."
                    : "The transfer was sent to Talbetro for approval.";
            // Called only on full success. Every failure path leaves the dialog open with Error
            // set.
            CloseAction?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Network or JSON failures show as Error instead of escaping the command.
            Error = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on every return path, including the early returns above.
            IsTransferring = false;
        }
    }
}
