namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Checks the connected programmer's firmware against the server's build list and, if there is one,
/// updates it.
/// </summary>
public interface IFirmwareCheckService
{
    /// <summary>
    /// Asks the programmer for its firmware and compares it with the build list.
    /// </summary>
    Task<FirmwareCheckResult> CheckAsync(CancellationToken ct = default);

    /// <summary>
    /// The result of the last check, or null if none has run this session.
    /// </summary>
    FirmwareCheckResult? LastResult { get; }

    /// <summary>
    /// Raised when a check completes.
    /// </summary>
    event EventHandler<FirmwareCheckResult>? ResultChanged;

    /// <summary>
    /// Updates the programmer to the firmware this record names. <paramref name="expectedSha256"/> is
    /// the checksum the server published for that firmware.
    /// </summary>
    Task UpdateAsync(Guid firmwareId, string expectedSha256, IProgress<int>? progress = null, CancellationToken ct = default, string? expectedVersion = null);
}
