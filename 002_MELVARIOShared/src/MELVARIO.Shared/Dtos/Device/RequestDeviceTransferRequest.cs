namespace MELVARIO.Shared.Dtos.Device;

/// <summary>Target-account body for a device transfer request. InitiatedByUserId is not accepted on the wire.</summary>
public record RequestDeviceTransferRequest(string CpuSerial, string? Notes = null);

/// <summary>201 response for a device transfer request. Target-only; source sees nothing.</summary>
public record RequestDeviceTransferResponse(Guid TransferId, string Status);
