namespace MELVARIO.Shared.Dtos.Transfer;

/// <summary>
/// Admin approval body: whether to grant the cap override, plus optional notes.
/// </summary>
public record ApproveTransferRequest(bool GrantCapOverride = false, string? Notes = null);

/// <summary>
/// Approve result: the resulting Status and whether the approve granted the cap override.
/// </summary>
public record ApproveTransferResponse(string Status, bool CapOverrideGranted);
