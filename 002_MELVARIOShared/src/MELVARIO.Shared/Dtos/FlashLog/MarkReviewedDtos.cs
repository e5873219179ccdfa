/*
 * Defines the body and reply for marking a submission reviewed, where request notes may be
 * omitted.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record MarkReviewedRequest(string? AdminNotes = null);

public record MarkReviewedResponse(
    Guid FlashLogSubmissionId,
    string Status,
    DateTimeOffset ReviewedAt,
    Guid ReviewedByAccountId,
    string AdminNotes,
    string SignatureVerificationResult);
