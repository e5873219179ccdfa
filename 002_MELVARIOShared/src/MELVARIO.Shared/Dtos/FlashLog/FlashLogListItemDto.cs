/*
 * Carries one flash log submission's summary for listing, with its review outcome and file hash;
 * debug-log and assignment details are optional and default to absent.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record FlashLogListItemDto(
    Guid FlashLogSubmissionId,
    Guid SubmittedByAccountId,
    DateTimeOffset SubmittedAt,
    string Status,
    string SignatureVerificationResult,
    string AdminNotes,
    DateTimeOffset? ReviewedAt,
    Guid? ReviewedByAccountId,
    string FileSha256,
    bool HasDebugLog = false,
    long? DebugSizeBytes = null,
    Guid? AssignedToAccountId = null,
    DateTimeOffset? AssignedAt = null,
    Guid? AssignedByAccountId = null);
