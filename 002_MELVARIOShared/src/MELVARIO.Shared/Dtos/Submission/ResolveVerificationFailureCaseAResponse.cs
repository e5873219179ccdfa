namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Response for Brand Admin — Permit Ops Case A resolution:
/// re-running verification against the ORIGINAL submitted archive.
///
/// <para>
/// If the re-run passes: the submitter's data-entry error theory was correctly
/// diagnosed — the new clean BIN file is attached to the submission's CURRENT
/// Permit version, and the original PERMIT confirmation email is sent with a
/// partner-facing note reinstating the calibration. No credit is consumed.
/// </para>
/// <para>
/// If the re-run fails again: the failure is treated as a genuine file/ECU
/// ingestion problem — routed to the engineering team as Case B, same as today.
/// </para>
/// </summary>
public record ResolveVerificationFailureCaseAResponse(
    Guid SubmissionId,
    Guid? CurrentBinFileId,
    bool CapWarning,
    string? CapMessage);
