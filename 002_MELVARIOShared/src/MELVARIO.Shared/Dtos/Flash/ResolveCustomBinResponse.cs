using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// Result of resolving a customer-bin upload. Drives the 3-way Accept prompt on
/// the customer-bin flow: Tune present ⇒ Resolved (ask "Is this your tune?");
/// Tune null ⇒ Unresolved (ask Make/Model picker). Rejections carry <see cref="RejectCode"/>.
/// One .bin → one file → one response.
/// </summary>
/// <param name="Tune">The resolved base tune (with BinVersion). Null ⇒ unresolved.</param>
/// <param name="Status">Wire status literal, e.g. "Resolved", "Unmatched", "Rejected".</param>
public record ResolveCustomBinResponse(
    bool Ok,
    Guid? BinFileId,
    Guid? EcuModelId,
    bool ModelMismatch,
    string? RejectCode,
    string? Reason,
    TunePickerItemDto? Tune = null,
    string? Status = null);
