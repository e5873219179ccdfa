/*
 * Verification result for one flash-log submission: a signature outcome string plus entry counts,
 * where ReplayedEntries defaults to zero when not supplied.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record VerifyFlashLogResponse(
    Guid   FlashLogSubmissionId,

    string SignatureVerificationResult,

    int TotalEntries,
    int ValidEntries,
    int InvalidEntries,
    int ReplayedEntries = 0
);
