namespace MELVARIO.Desktop.Services.Ui;

/// <summary>Inputs for the transfer-in dialog.</summary>
public sealed record TransferInParams(
    Guid? NominatedAccountId,
    string? NominatedAccountName,
    Guid? LicenceKey,
    bool CanChangeRecipient,
    bool RecipientIsPendingInline = false,
    Func<Task<Guid?>>? MaterialiseRecipient = null);

/// <summary>Result of the transfer-in dialog.</summary>
public sealed record TransferInOutcome(string ResultMessage);

/// <summary>Result of the transfer-out dialog.</summary>
public sealed record TransferOutOutcome(string ResultMessage, bool IsPendingReview);
