namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Response body for GET /api/v1/ecus/manual. Carries the manual's driver submission summary; the bin bytes (if any) are
/// downloaded separately via /api/v1/submissions/{id}/bin.
/// </summary>
/// <param name="SubmissionId">The manual submission's identifier.</param>
/// <param name="SubmissionType">Always "Manual" for endpoint responses; included so the client can branch.</param>
/// <param name="Status">Always "Active" for the active-driver lookup.</param>
/// <param name="SubmittedAt">Timestamp the mechanic submitted the manual.</param>
/// <param name="HasBinAttachment">True when the manual carries a bin file payload.</param>
public record ResolveManualResponse(
    Guid SubmissionId,
    string SubmissionType,
    string Status,
    DateTimeOffset SubmittedAt,
    bool HasBinAttachment);
