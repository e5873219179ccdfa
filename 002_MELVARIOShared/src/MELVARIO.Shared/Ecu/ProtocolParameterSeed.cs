namespace MELVARIO.Shared.Ecu;

/// <summary>
/// The seeded <see cref="ProtocolParameters"/> for the known Yamaha ECU
/// families: two bin sizes that share one region layout, plus a diagnostic
/// profile that carries only the detection settings and the RC-reset SCC set.
/// </summary>
public static class ProtocolParameterSeed
{
    /// <summary>The Yamaha 512k bin size.</summary>
    public const int Yamaha512kBinSize = 524288;

    /// <summary>The Yamaha 1280k bin size.</summary>
    public const int Yamaha1280kBinSize = 1310720;

    /// <summary>Detection window start.</summary>
    public const int DetectionWindowStart = 0x03FF1E;

    /// <summary>Detection window end (inclusive).</summary>
    public const int DetectionWindowEnd = 0x03FF6B;

    /// <summary>
    /// The Yamaha marker list; the first is the canonical marker.
    /// </summary>
    public static readonly string[] DetectionMarkers = ["8591A", "X591A", "Y591A", "SC..A"];

    /// <summary>The SCCs the Yamaha diagnostic profile supports RC reset for.</summary>
    public static readonly ushort[] YamahaRcResetSccs =
    [
        19, 20, 23, 24, 32, 35, 36, 37, 41, 48, 52, 53, 54, 55, 57,
    ];

    /// <summary>
    /// A Yamaha family: the shared layout and one bin size.
    /// </summary>
    private static ProtocolParameters Yamaha(int binSize) =>
        new(
            BinSizeBytes: binSize,
            Regions: YamahaLayout());

    /// <summary>
    /// Offsets count back from the image end, so this one layout fits both bin sizes unchanged. In
    /// a 512k bin (524288 bytes) the licence key occupies 524128..524143. The four regions sit at
    /// 192..177, 160..145, 144..137 and 128..65 bytes from the end, so none overlap. Each Length is
    /// at most its offset, which the codec's geometry check requires.
    /// </summary>
    private static ProtocolBinRegions YamahaLayout() => new(
        AlnovexKey: new BinRegionSpec(192, 16),
        LicenceKey: new BinRegionSpec(160, 16),
        TuneId: new BinRegionSpec(144, 8),
        AuditBlock: new BinRegionSpec(128, 64));

    /// <summary>The parameters for the family's 512k bins.</summary>
    public static ProtocolParameters Yamaha512k() => Yamaha(Yamaha512kBinSize);

    /// <summary>The parameters for the family's 1280k bins.</summary>
    public static ProtocolParameters Yamaha1280k() => Yamaha(Yamaha1280kBinSize);

    /// <summary>
    /// Pre-serialised <see cref="Yamaha512k"/> JSON, computed once.
    /// </summary>
    public static readonly string Yamaha512kJson = ProtocolParametersCodec.ToJson(Yamaha512k())!;

    /// <summary>Pre-serialised <see cref="Yamaha1280k"/> JSON.</summary>
    public static readonly string Yamaha1280kJson = ProtocolParametersCodec.ToJson(Yamaha1280k())!;

    /// <summary>
    /// The diagnostic profile: the shared detection parameters plus the shared
    /// RC-reset SCC set, and NOTHING else. No bin size and no binary layout, so
    /// every consumer of <see cref="ProtocolParameters.Regions"/> and
    /// <see cref="ProtocolParameters.BinSizeBytes"/> sees <c>null</c>.
    /// </summary>
    public static ProtocolParameters YamahaDiag() =>
        new(
            BinSizeBytes: null,
            Regions: null,
            Detection: new ProtocolDetectionSpec(
                DetectionWindowStart, DetectionWindowEnd, DetectionMarkers),
            RcReset: new ProtocolRcResetSpec(YamahaRcResetSccs));

    /// <summary>Pre-serialised <see cref="YamahaDiag"/> JSON.</summary>
    public static readonly string YamahaDiagJson = ProtocolParametersCodec.ToJson(YamahaDiag())!;
}
