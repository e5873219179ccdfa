/*
 * Response shapes for decoded FlashLog entries: each entry's fields, with event, outcome, reason
 * and voltage optional and defaulting to null, plus submission-level counts.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

/// <summary>One decoded FlashLog entry.</summary>
public record FlashLogEntryDto(
    int Index,
    string Operation,
    Guid? LicenceKey,
    Guid? BinFileId,
    string TuneName,
    Guid? ProgrammerDeviceId,
    DateTimeOffset? FlashedAt,
    bool SignatureValid,
    bool Replayed,
    string? Event = null,
    string? Outcome = null,
    string? Reason = null,
    int? VoltageMillivolts = null);

/// <summary>
/// Holds submission-level totals alongside the entry list; IsRecovery and Unreadable default to
/// false when not given.
/// </summary>
public record FlashLogEntriesResponse(
    Guid FlashLogSubmissionId,
    int TotalEntries,
    int ValidEntries,
    int InvalidEntries,
    int ReplayedEntries,
    IReadOnlyList<FlashLogEntryDto> Entries,
    bool IsRecovery = false,
    bool Unreadable = false);
