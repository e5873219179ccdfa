namespace MELVARIO.Desktop.Services;

/// <summary>The result of asking for the connected programmer to be transferred, with the reason when refused.</summary>
public sealed record DeviceTransferRequestOutcome(DeviceTransferRequestResult Result, string? Reason = null);
