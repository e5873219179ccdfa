/*
 * Response record returning the new submission's id, its status string and its submission
 * timestamp with offset.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record SubmitDiagnosticAnalysisResponse(Guid SubmissionId, string Status, DateTimeOffset SubmittedAt);
