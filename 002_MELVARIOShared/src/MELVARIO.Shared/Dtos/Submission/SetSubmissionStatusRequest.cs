namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Request body for setting an administrative lifecycle status on a submission.
/// </summary>
public record SetSubmissionStatusRequest(string Status, string? AdminNotes = null);
