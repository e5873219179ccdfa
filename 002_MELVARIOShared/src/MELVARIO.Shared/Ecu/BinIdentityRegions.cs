namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Tells which identity regions of a bin carry data. A stock file must carry none:
/// a region that is not blank came from another ECU.
/// </summary>
public static class BinIdentityRegions
{
    /// <summary>
    /// The names of the non-blank identity regions in the conventional layout. The keys are
    /// blank when all-FF or all-zero; the tune ID and audit block only when all-FF.
    /// </summary>
    public static IReadOnlyList<string> Inspect(byte[] bin)
    {
        var map = BinRegionMap.ForBinLength(bin.Length);
        var carried = new List<string>();
        if (!Blank(bin.AsSpan(map.Key, 16), zeroIsBlank: true)) carried.Add("licence key");
        if (!Blank(bin.AsSpan(map.Alnovex, 16), zeroIsBlank: true)) carried.Add("Alnovex key");
        if (!Blank(bin.AsSpan(map.TuneId, 8), zeroIsBlank: false)) carried.Add("tune ID");
        if (!Blank(bin.AsSpan(map.Audit, 64), zeroIsBlank: false)) carried.Add("audit block");
        return carried;
    }

    private static bool Blank(ReadOnlySpan<byte> region, bool zeroIsBlank) =>
        region.IndexOfAnyExcept((byte)0xFF) < 0 || (zeroIsBlank && region.IndexOfAnyExcept((byte)0x00) < 0);
}
