/*
 * Response record with the submission id, status string and timestamp, plus a flag telling whether
 * a bin attachment is present.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record SubmitVerificationFailureResponse(Guid SubmissionId, string Status, DateTimeOffset SubmittedAt, bool HasBinAttachment);
