namespace MELVARIO.Shared.Ecu;

/// <summary>
/// The regions a body compare skips: the identity regions that differ from ECU to ECU
/// (Alnovex key, licence key, tune ID, audit block).
/// </summary>
public static class VerifyMask
{
    /// <summary>The identity regions of a bin as (offset, length), from <paramref name="map"/> or the conventional layout.</summary>
    public static IReadOnlyList<(int Offset, int Length)> Regions(int binLen, BinRegionMap? map)
    {
        var m = map ?? BinRegionMap.ForBinLength(binLen);
        return [(m.Alnovex, 16), (m.Key, 16), (m.TuneId, 8), (m.Audit, 64)];
    }

    /// <summary>True when both images have the same length and agree outside <paramref name="ignore"/>.</summary>
    public static bool BodyMatches(byte[] a, byte[] b, IReadOnlyList<(int Offset, int Length)>? ignore)
    {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i] && !(ignore?.Any(r => i >= r.Offset && i < r.Offset + r.Length) ?? false))
                return false;
        }
        return true;
    }
}
