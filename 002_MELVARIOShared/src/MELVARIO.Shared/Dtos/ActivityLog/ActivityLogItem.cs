/*
 * An immutable record carrying one activity-log entry; System.Text.Json is imported only for
 * Details, which holds an arbitrary JSON value.
 */
using System.Text.Json;

namespace MELVARIO.Shared.Dtos.ActivityLog;

/// <summary>
/// Only the id, timestamp, event type and severity are required; every other field may be null.
/// </summary>
public record ActivityLogItem(
    Guid ActivityLogId,
    DateTimeOffset OccurredAt,
    string EventType,
    string Severity,
    Guid? ActorAccountId,
    Guid? OwnerAccountId,
    Guid? LicenceKey,
    Guid? BinFileId,
    string? BinFileName,
    string? FirmwareFileName,
    Guid? CreditId,
    Guid? ProgrammerDeviceId,
    string? CpuSerial,
    Guid? SubmissionId,
    Guid? FlashLogSubmissionId,
    JsonElement? Details,
    string? IpAddress,
    string? UserAgent);
