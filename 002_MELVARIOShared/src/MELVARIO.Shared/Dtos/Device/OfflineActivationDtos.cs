using System;

namespace MELVARIO.Shared.Dtos.Device;

// ---- Device registration DTOs ----

public record RegisterDeviceRequest(
    string CpuSerial,
    string FirmwareVersion
);

/// <summary>
/// Reply to RegisterDeviceRequest, giving the device's ProgrammerDeviceId and whether it is active.
/// </summary>
public record RegisterDeviceResponse(
    Guid ProgrammerDeviceId,
    bool IsActive,
    string Message
);

/// <summary>
/// Carries only the firmware version; no device identifier is in the body.
/// </summary>
public record DeviceHeartbeatRequest(
    string FirmwareVersion
);

// ---- Admin device management DTOs ----

// Suspends a registered device.
public record DisableDeviceRequest(
    string? Reason = null
);

// Moves a registered device to a different account.
public record ReassignDeviceRequest(
    Guid ToAccountId,
    string? Notes = null
);
