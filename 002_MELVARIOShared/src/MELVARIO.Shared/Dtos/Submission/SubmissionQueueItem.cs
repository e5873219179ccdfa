namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// One row of the combined admin dispute queue.
/// </summary>
/// <param name="SubmissionId">Submission identifier.</param>
/// <param name="SubmissionType">Submission type discriminator.</param>
/// <param name="Status">Current pipeline status.</param>
/// <param name="SubmittedByAccountId">Account that filed the ticket.</param>
/// <param name="SubmittedAt">UTC timestamp.</param>
/// <param name="LicenceKey">Licence key, if any.</param>
/// <param name="IntendedOperation">Self-reported reflash intent, if any.</param>
/// <param name="WriteCompleted">Whether the write completed, if known.</param>
/// <param name="ConsumedCreditId">Credit consumed by the ticket, if any.</param>
/// <param name="IntendedBinFileId">Intended bin file, if any.</param>
/// <param name="SuggestedEngineId">Pinned engine suggestion.</param>
/// <param name="SuggestedEcuModelId">Suggested ECU model.</param>
/// <param name="ReportedEcuModelNumber">Free-form model number reported by the customer.</param>
/// <param name="ProtocolUsedId">Resolved protocol.</param>
/// <param name="ProgrammerDeviceId">Resolved programmer device.</param>
/// <param name="HasBinAttachment">True when the submission has an attachment.</param>
/// <param name="UserNotes">Free-text body the user typed.</param>
/// <param name="AdminNotes">Admin notes recorded when the row was resolved or rejected.</param>
/// <param name="ResolutionAction">Resolution outcome recorded by the admin reviewer.</param>
/// <param name="ResolvedAt">UTC timestamp the row was resolved or rejected.</param>
/// <param name="ResolvedByAccountId">Account that performed the resolution.</param>
/// <param name="CreatedAt">UTC creation timestamp.</param>
/// <param name="UpdatedAt">UTC last-modified timestamp.</param>
public record SubmissionQueueItem(
    Guid SubmissionId,
    string SubmissionType,
    string Status,
    Guid SubmittedByAccountId,
    DateTimeOffset SubmittedAt,
    Guid? LicenceKey,
    string? IntendedOperation,
    bool? WriteCompleted,
    Guid? ConsumedCreditId,
    Guid? IntendedBinFileId,
    Guid? SuggestedEngineId,
    Guid? SuggestedEcuModelId,
    string? ReportedEcuModelNumber,
    Guid? ProtocolUsedId,
    Guid? ProgrammerDeviceId,
    bool HasBinAttachment,
    string? UserNotes,
    string? AdminNotes,
    string? ResolutionAction,
    DateTimeOffset? ResolvedAt,
    Guid? ResolvedByAccountId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
