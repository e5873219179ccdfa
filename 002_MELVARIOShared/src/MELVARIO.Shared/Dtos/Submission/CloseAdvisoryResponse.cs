namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Response for Closing the Advisory Loop.
/// Records the advisory's permanent resolution (e.g. "resolved" / "closed_no_action")
/// on the SubmissionAdvisory row. The advisory is removed from the active
/// outstanding dashboard view; the record itself is retained permanently.
/// </summary>
public record CloseAdvisoryResponse(Guid SubmissionId, string ResolutionAction);
