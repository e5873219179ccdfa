// Tune-browsing / ECU-management data models for the tune picker and the
// manage-ECUs screen.
namespace MELVARIO.Desktop.ViewModels;

// ---- Manage ECUs screen -------------------------------------------------------

// A read-only point-in-time copy of the ECU's owner, shown on the
// manage-ECUs screen and as the mini owner-detail card.
public record EcuOwnerSnapshot(
    Guid AccountId,
    string Name,
    string Email,
    bool IsOperator);

// ---- Tune browser item -------------------------------------------------------

// One row of the tune browser. RpmLimit/RequiresModelMismatchAck/
// Description/VersionComments/IsCovered/ReleaseStatus are optional — only some
// callers supply them.
public record TunePickerItem(
    Guid BinFileId,
    string DisplayName,
    string LicenceGroup,
    string GroupAndVersion,
    string VersionLabel,
    bool IsSupercharged,
    string HpRating,
    string FuelGrade,
    string? RpmLimit = null,
    bool RequiresModelMismatchAck = false,
    string? Description = null,
    string? VersionComments = null,
    bool IsCovered = false,
    string? ReleaseStatus = null)
{
    /// True for any status other than "current".
    public bool IsUnreleased => ReleaseStatus is not null && !string.Equals(ReleaseStatus, "current", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The status is lower-cased first, so "Superseded" also matches. Any other status, or none,
    /// yields an empty string rather than null.
    /// </summary>
    public string ReleaseWarning
        => ReleaseStatus?.ToLowerInvariant() == "superseded"
            ? "This is an older version of this tune. A newer one has been released."
            : string.Empty;

    public string IsSuperchargedDisplay => IsSupercharged ? "Yes" : "No";

    // The tune-level free-text comments (Description); a placeholder when empty.
    public bool HasComments => !string.IsNullOrWhiteSpace(Description);
    /// <summary>
    /// A whitespace-only Description counts as none. The text is trimmed only for display.
    /// </summary>
    public string CommentsDisplay => HasComments ? Description!.Trim() : "—";

    // The current version's comments, distinct from the tune-level Description
    // above, prefixed with the version label.
    public bool HasVersionComments => !string.IsNullOrWhiteSpace(VersionComments);
    /// <summary>
    /// e.g. VersionLabel "v3", VersionComments " smoother idle " → "v3: smoother idle".
    /// </summary>
    public string VersionCommentsDisplay
        => HasVersionComments ? $"{VersionLabel}: {VersionComments!.Trim()}" : "—";

    // "511 hp  ·  5200 rpm" — collapses to just whichever is known; empty when nothing is known.
    public string PowerSummary => string.Join(
        "  ·  ",
        new[]
        {
            string.IsNullOrWhiteSpace(HpRating) ? null : $"{HpRating} hp",
            string.IsNullOrWhiteSpace(RpmLimit) ? null : $"{RpmLimit} rpm",
        }.Where(p => p is not null));

    /// <summary>
    /// e.g. "5200" → "5200 rpm"; null or blank → "—".
    /// </summary>
    public string RpmLimitDisplay => string.IsNullOrWhiteSpace(RpmLimit) ? "—" : $"{RpmLimit} rpm";

    /// <summary>
    /// IsCovered defaults to false, so callers that don't supply it always show "1 credit".
    /// </summary>
    public string CostSummary => IsCovered ? "Included" : "1 credit";
}
