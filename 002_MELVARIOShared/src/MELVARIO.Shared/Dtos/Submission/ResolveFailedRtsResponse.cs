/*
 * Record that pairs a submission Guid with a BinMatched flag and a Resolution string.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record ResolveFailedRtsResponse(
    Guid SubmissionId,
    bool BinMatched,
    string Resolution);
