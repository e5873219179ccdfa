namespace MELVARIO.Desktop.Services.Ecu;

public sealed record FirmwareCheckResult(FirmwareStatus Status, string ProgrammerVersion, string LatestVersion, bool IsMandatory, string? ReleaseNotes, Guid? FirmwareId, bool IsRollback = false, string? Sha256Hash = null);
