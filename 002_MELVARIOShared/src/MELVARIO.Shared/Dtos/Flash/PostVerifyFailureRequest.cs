namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// Client posts a mismatch telemetry envelope after the device-side
/// verify (or post-write read-back) detects a divergence between the
/// device state and the (file, device, protocol) tuple the writer asserted.
/// </summary>
public record PostVerifyFailureRequest(
    Guid LicenceKey,
    Guid IntendedBinFileId,
    string IntendedOperation,
    bool WriteCompleted,
    Guid? ConsumedCreditId,
    string BinFileSha256,
    string BinFileStorageUrl,
    Guid? ProtocolUsedId,
    Guid? ProgrammerDeviceId,
    string? UserNotes = null);
