namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// One previous submission in the licence-history panel.
/// Only the few fields necessary to decide whether the new request
/// duplicates an existing ticket are returned — admin notes and attachment
/// IDs are not part of this DTO.
/// </summary>
/// <param name="SubmissionId">Stable submission identifier.</param>
/// <param name="Status">Current pipeline status.</param>
/// <param name="ResolutionAction">Resolution recorded by the admin reviewer, if any.</param>
/// <param name="SubmittedAt">UTC timestamp of when the user filed the ticket.</param>
/// <param name="ResolvedAt">UTC timestamp the submission was resolved or rejected; <c>null</c> for open tickets.</param>
public record AlnovexKeyHistoryDto(
    Guid SubmissionId,
    string Status,
    string? ResolutionAction,
    DateTimeOffset SubmittedAt,
    DateTimeOffset? ResolvedAt);

/// <summary>
/// A user-visible slice of the <c>SubmissionLog</c> audit table.
/// </summary>
/// <param name="OccurredAt">UTC timestamp the action was recorded.</param>
/// <param name="EventType">Short event identifier.</param>
/// <param name="Severity">Severity for the detail string.</param>
/// <param name="Detail">Plain-language detail line, already user-visible.</param>
public record SubmissionLogEntryDto(
    DateTimeOffset OccurredAt,
    string EventType,
    string Severity,
    string Detail);
