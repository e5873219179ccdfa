namespace MELVARIO.Shared.Dtos.FlashLog;

/// <summary>
/// Only DebugLogRejectedReason is optional and defaults to null; all other members are required.
/// </summary>
public record UploadFlashLogResponse(
    Guid   FlashLogSubmissionId,  // 접수 ID
    string Status,
    string FileSha256,            // 수신된 파일 해시
    DateTimeOffset SubmittedAt,
    string? DebugLogRejectedReason = null
);
