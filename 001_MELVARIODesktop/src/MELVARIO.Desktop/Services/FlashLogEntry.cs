namespace MELVARIO.Desktop.Services;

/// <summary>
/// One flash-log row: what the programmer did, against which licence and
/// bin, and how it ended.
/// </summary>
public sealed record FlashLogEntry(
    DateTimeOffset Timestamp,
    string Operation,
    Guid? LicenceKey,
    Guid? BinFileId,
    Guid ProgrammerDeviceId,
    Guid? EntryId = null,
    string? Event = null,
    string? Outcome = null,
    string? Reason = null,
    int? VoltageMillivolts = null);
