using System;

namespace MELVARIO.Shared.Dtos.Device;

// ---- Device transfer request DTOs ----

// Paginated response for device transfers.
public record DeviceTransferPageResponse(
    System.Collections.Generic.List<DeviceTransferListItemDto> Items,
    int TotalCount,
    int Page,
    int PageSize
);

/// <summary>
/// Declines a device transfer. Reason is required, but Notes defaults to null and may be left out.
/// </summary>
public record RejectDeviceTransferRequest(
    string Reason,
    string? Notes = null
);

// ---- Device management DTOs ----

// A registered programmer device of the authenticated user, with firmware status.
public record MyDeviceDto(
    Guid ProgrammerDeviceId,
    string CpuSerial,
    string FirmwareVersion,
    bool IsActive,
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastSeenAt,
    bool? FirmwareCurrent = null,
    bool? FirmwareUpdateRequired = null
);
