namespace MELVARIO.Shared.Dtos.Alnovex;

/// <summary>
/// One page of rows for the Alnovex-key adoption list, with the total row count and the
/// page position.
/// </summary>
public record AlnovexAdoptListResponse(
    IReadOnlyList<AlnovexAdoptRow> Items,
    int TotalCount,
    int Page,
    int PageSize);

/// <summary>
/// Wire-exact value sets for the Alnovex-key adoption list.
/// </summary>
public static class AlnovexAdoptVocabulary
{
    /// <summary>
    /// Status values are sent over the wire exactly as written, so editing a string changes what
    /// clients receive and compare. The member names can change, but the text must stay. Statuses
    /// lists these in a fixed order.
    /// </summary>
    public const string Active = "Active";
    /// <summary>
    /// The wire value has a space and a lowercase "active", unlike the member name, so it cannot be
    /// derived from the name.
    /// </summary>
    public const string NotActive = "Not active";
    public const string Adopting = "Adopting";
    public const string Adopted = "Adopted";

    /// <summary>
    /// CreatedBy values form a separate wire-exact set, listed in CreatedBy below. A new value here
    /// also needs adding to that list.
    /// </summary>
    public const string Import = "Import";
    public const string Submission = "Submission";
    public const string Admin = "Admin";

    /// <summary>Wire-exact exposed <c>Status</c> set, fixed order Active · Not active · Adopting · Adopted.</summary>
    public static readonly IReadOnlyList<string> Statuses =
        [Active, NotActive, Adopting, Adopted];

    /// <summary>Wire-exact exposed <c>CreatedBy</c> set `[Import, Submission, Admin]`.</summary>
    public static readonly IReadOnlyList<string> CreatedBy =
        [Import, Submission, Admin];
}

/// <summary>
/// Body of the key-row Active toggle.
/// </summary>
public record SetAlnovexKeyActiveRequest(bool IsActive);

/// <summary>
/// Body for replacing the licence groups attached to a Alnovex key.
/// </summary>
public record SetAlnovexEntitlementGroupsRequest(IReadOnlyList<Guid> GroupIds);

/// <summary>
/// Licence group option offered when adding an entitlement, with a flag telling whether the
/// group has a tune for the model.
/// </summary>
public record AlnovexGroupOption(Guid LicenceGroupId, string Name, bool HasTuneForModel = false);

/// <summary>
/// Body to undo an erroneous adoption. ConfirmVerified confirms the action; Reason is optional.
/// </summary>
public record UndoAlnovexAdoptionRequest(bool ConfirmVerified = false, string? Reason = null);

/// <summary>
/// Result of the undo: the key and the counts of records voided, entitlements returned and
/// coverage credits revoked.
/// </summary>
public record UndoAlnovexAdoptionResponse(
    string AlnovexKey,
    int EcuRecordsVoided,
    int VerifiedRecordsVoided,
    int EntitlementsReturned,
    int CoverageCreditsRevoked);

/// <summary>
/// One row of the Alnovex-key adoption list: the key, its exposed <c>Status</c> and
/// <c>CreatedBy</c> (see <see cref="AlnovexAdoptVocabulary"/>) and when it was created.
/// </summary>
public record AlnovexAdoptRow(string AlnovexKey, string Status, string CreatedBy, DateTime CreatedAt);
