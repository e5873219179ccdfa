using MELVARIO.Shared.Dtos.FlashLog;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Records each flash the programmer makes and uploads those records to the
/// server so the flash history can be shown.
/// </summary>
public interface IFlashLogService
{
    /// <summary>
    /// Records one flash the programmer made.
    /// </summary>
    Task RecordAsync(FlashLogEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Uploads every pending record to the server.
    /// </summary>
    Task<UploadFlashLogResponse> UploadAsync(CancellationToken ct = default);

    /// <summary>
    /// The default throws, so callers may invoke this only on implementations that override it.
    /// </summary>
    public Task<UploadFlashLogResponse> ResendAllAsync(CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>
    /// The default reports pending entries unconditionally, so a non-overriding implementation
    /// never lets a caller skip an upload.
    /// </summary>
    public bool HasPendingEntries() => true;
}
