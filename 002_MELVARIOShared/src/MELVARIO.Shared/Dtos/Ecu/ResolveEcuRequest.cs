using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Client→server request asking which handshake is correct for this BIN's
/// ECU Model Number and this licence key.
/// </summary>
/// <remarks>
/// The key, tune id, audit block, nominee and plausibility-match inputs are optional
/// and default to null or false when the client has nothing to supply.
/// </remarks>
public record ResolveEcuRequest(
    string BinEcuModelNumber,
    string LicenceKeyHex,
    Guid? ProgrammerDeviceId,
    DeviceReadiness DeviceReadiness = DeviceReadiness.Ready,
    string? AlnovexKeyHex = null,
    string? TuneIdHex = null,
    string? AuditBlockHex = null,
    Guid? NominatedOwnerAccountId = null,
    bool NomineeIsInline = false,
    string? Manufacturer = null,
    string? Serial = null);
