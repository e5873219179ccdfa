/*
 * The records and enum carry a write-consent dialog's input and output. A request lists the
 * acknowledgement items, an optional owner block, the item types already accepted and the proceed
 * button's label, and the result pairs an outcome with the accepted items. OwnerBlocks builds the
 * owner block for the two owner cases: writing to a unit whose owner stays the same, or
 * transferring the unit to a nominee before the write.
 */
using System.Collections.Generic;

namespace MELVARIO.Desktop.Services.Ui;

/// <summary>How the write-ownership confirmation ended: cancelled, confirmed, or the operator asked to change or edit the owner.</summary>
public enum WriteConsentOutcome { Cancelled, Confirmed, ChangeOwner, EditOwner }

/// <summary>One owner block shown in the consent dialog. Email may be empty.</summary>
public sealed record WriteConsentOwner(
    string Name,
    string Email,
    bool IsInlineCustomer,
    bool AllowChange,
    string Prompt,
    string? Note = null,
    string? ConfirmText = null);

/// <summary>One write-consent acknowledgement the dialog shows.</summary>
public sealed record WriteConsentItem(string Type, string Title, string Body, bool Info = false);

/// <summary>Request for the consent dialog.</summary>
public sealed record WriteConsentRequest(
    IReadOnlyList<WriteConsentItem> Items,
    WriteConsentOwner? Owner,
    IReadOnlyCollection<string> AlreadyAccepted,
    string ProceedLabel = "Write ECU");

/// <summary>
/// Accepted holds the Type and Body of each acknowledgement the operator accepted.
/// </summary>
public sealed record WriteConsentResult(
    WriteConsentOutcome Outcome,
    IReadOnlyList<(string Type, string Body)> Accepted)
{
    /// <summary>
    /// A cancelled result carries an empty list of accepted items, never null.
    /// </summary>
    public static WriteConsentResult Cancelled() =>
        new(WriteConsentOutcome.Cancelled, System.Array.Empty<(string, string)>());
}

public static class OwnerBlocks
{
    /// <summary>
    /// Same text as the default ProceedLabel of WriteConsentRequest.
    /// </summary>
    public const string WriteLabel = "Write ECU";
    public const string TransferAndWriteLabel = "Transfer & Write ECU";
    /// <summary>
    /// Confirmation text used by TransferThenWrite.
    /// </summary>
    public const string TransferConfirmText = "I confirm this ECU is to be transferred to, and written for, the account above";

    /// <summary>
    /// A null name or email becomes an empty string, which fits the "Email may be empty" rule on
    /// WriteConsentOwner. This block is never an inline customer, and the operator may still change
    /// the owner.
    /// </summary>
    public static WriteConsentOwner ExistingUnit(string? ownerName, string? ownerEmail) => new(
        ownerName ?? string.Empty,
        ownerEmail ?? string.Empty,
        IsInlineCustomer: false,
        AllowChange: true,
        Prompt: "This ECU belongs to the account below. Ownership is NOT affected by this write:",
        ConfirmText: "I confirm I am writing to this account's ECU");

    /// <summary>
    /// Unlike ExistingUnit, the caller decides whether the nominee is an inline customer.
    /// </summary>
    public static WriteConsentOwner TransferThenWrite(string? nomineeName, string? nomineeEmail, bool nomineeIsInline) => new(
        nomineeName ?? string.Empty,
        nomineeEmail ?? string.Empty,
        nomineeIsInline,
        AllowChange: true,
        Prompt: "This ECU will be TRANSFERRED to the account below, then written:",
        ConfirmText: TransferConfirmText);
}
