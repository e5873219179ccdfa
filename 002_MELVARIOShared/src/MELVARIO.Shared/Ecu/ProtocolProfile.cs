namespace MELVARIO.Shared.Ecu;

/// <summary>
/// One active protocol of the reference data as the desktop uses it: the protocol row
/// (<c>ProtocolDto</c>), its manufacturer's name and its parsed
/// <see cref="ProtocolParameters"/>.
/// </summary>
/// <param name="ProtocolId">The protocol row's id.</param>
/// <param name="ProtocolNumber">The programmer's protocol number, when one is set.</param>
/// <param name="ManufacturerId">The manufacturer the protocol belongs to.</param>
/// <param name="ManufacturerName">That manufacturer's name, when the reference data had it.</param>
/// <param name="TryOrder">Position in the detection sweep; null for a protocol that is never probed.</param>
/// <param name="BinSizeBytes">The family's bin size.</param>
/// <param name="Regions">Where the family's bespoke regions sit.</param>
/// <param name="Detection">How the model number is located.</param>
/// <param name="RcReset">The family's RC-reset SCC set, when it supports the service.</param>
public sealed record ProtocolProfile(
    Guid ProtocolId,
    int? ProtocolNumber,
    Guid? ManufacturerId,
    string? ManufacturerName,
    int? TryOrder,
    int? BinSizeBytes,
    ProtocolBinRegions? Regions,
    ProtocolDetectionSpec? Detection,
    ProtocolRcResetSpec? RcReset)
{
    /// <summary>True when detection may probe for this protocol: it has a sweep position.</summary>
    public bool IsProbeable => TryOrder is not null;
}
