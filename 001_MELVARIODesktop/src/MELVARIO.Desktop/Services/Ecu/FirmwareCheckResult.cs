/*
 * Immutable firmware-check outcome carrying a status and versions; IsMandatory and IsRollback
 * default to false, and the remaining optional fields default to null.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public sealed record FirmwareCheckResult(FirmwareStatus Status, string? ProgrammerVersion, string? LatestVersion, bool IsMandatory = false, string? ReleaseNotes = null, Guid? FirmwareId = null, bool IsRollback = false, string? Sha256Hash = null);
