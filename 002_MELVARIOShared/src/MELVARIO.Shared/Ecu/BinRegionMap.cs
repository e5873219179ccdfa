namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Absolute offsets of the identity regions inside one ECU bin. The conventional layout
/// counts back from the end of the image (<see cref="ProtocolParameterSeed"/>'s Yamaha layout);
/// an ECU whose catalogue row carries a MELVARIO Base ID holds its MELVARIO block (licence key
/// at +0, tune ID at +16, audit block at +32) at that address instead.
/// </summary>
public sealed record BinRegionMap(int Alnovex, int Key, int TuneId, int Audit)
{
    /// <summary>The conventional layout for a bin of <paramref name="binLength"/> bytes.</summary>
    public static BinRegionMap ForBinLength(int binLength) =>
        new(binLength - 192, binLength - 160, binLength - 144, binLength - 128);

    /// <summary>
    /// The layout of an ECU whose MELVARIO block starts at <paramref name="id"/>; the Alnovex
    /// key stays where the conventional layout puts it.
    /// </summary>
    public static BinRegionMap FromMelvarioBaseId(int id, int binLength) =>
        new(binLength - 192, id, id + 16, id + 32);
}
