namespace MELVARIO.Shared.Ecu;

/// <summary>
/// A location inside an ECU bin, expressed as an offset counted back from the
/// end of the image and a byte length.
/// </summary>
/// <param name="OffsetFromEnd">Bytes from the end of the image back to the
/// start of the region. Must be greater than zero.</param>
/// <param name="Length">The size of the region in bytes. Must be greater than
/// zero.</param>
public sealed record BinRegionSpec(int OffsetFromEnd, int Length);

/// <summary>
/// The binary layout of an ECU family: where its bespoke regions sit.
/// </summary>
/// <param name="AlnovexKey">The region holding the key.</param>
/// <param name="LicenceKey">The region holding the licence key.</param>
/// <param name="TuneId">The region identifying the tune.</param>
/// <param name="AuditBlock">The audit block region.</param>
public sealed record ProtocolBinRegions(
    BinRegionSpec AlnovexKey,
    BinRegionSpec LicenceKey,
    BinRegionSpec TuneId,
    BinRegionSpec AuditBlock);

/// <summary>
/// How a diagnostic file's model number is located and resolved.
/// </summary>
/// <param name="WindowStartAddress">Absolute start of the bounded scan window.</param>
/// <param name="WindowEndAddress">Absolute end of the bounded scan window.</param>
/// <param name="Markers">The family's model-number markers, of which
/// <c>Markers[0]</c> is canonical. Each marker is exactly
/// <see cref="ModelScanConfig.MarkerLength"/> characters.</param>
public sealed record ProtocolDetectionSpec(
    int WindowStartAddress,
    int WindowEndAddress,
    string[] Markers);

/// <summary>
/// The RC-reset capability of an ECU family (absent entirely for one that does
/// not support the service).
/// </summary>
/// <param name="SupportedSccs">Sub-component Codes this family services RC
/// reset for. Must be non-empty and duplicate-free — a family with nothing to
/// monitor omits the whole block instead.</param>
public sealed record ProtocolRcResetSpec(ushort[] SupportedSccs);

/// <summary>
/// The overall bin size, the binary layout, the detection settings and the
/// RC-reset capability of an ECU family, carried as one JSON document.
/// </summary>
/// <param name="BinSizeBytes">The total size of the ECU bin.</param>
/// <param name="Regions">Where the family's bespoke regions sit in the bin.
/// Each one validates its own offsets against
/// <paramref name="BinSizeBytes"/>.</param>
/// <param name="Detection">How the bin's model number is located and resolved.</param>
/// <param name="RcReset">The family's RC-reset SCC set. Absent for a family
/// that does not support the service.</param>
public sealed record ProtocolParameters(
    int? BinSizeBytes = null,
    ProtocolBinRegions? Regions = null,
    ProtocolDetectionSpec? Detection = null,
    ProtocolRcResetSpec? RcReset = null);
