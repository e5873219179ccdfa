namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Widens regions to whole 4 KB sections and slices regions back out of the
/// fetched sections. Arithmetic only, no IO.
/// </summary>
internal static class AlignedSectionPlan
{
    /// <summary>
    /// SectionOf masks with SectionSize - 1, so this must stay a power of two. Example: 0x1234
    /// masks to 0x1000.
    /// </summary>
    public const int SectionSize = 4096;

    /// <summary>The 4 KB block containing <paramref name="address"/>.</summary>
    public static uint SectionOf(int address) => (uint)(address & ~(SectionSize - 1));

    /// <summary>
    /// The deduplicated, ascending section bases that <paramref name="regions"/>
    /// touch, minus any already held.
    /// </summary>
    public static IReadOnlyList<uint> SectionsNeeded(
        IEnumerable<(int Address, int Length)> regions,
        IReadOnlyCollection<uint> alreadyHeld)
    {
        // SortedSet both removes duplicates from overlapping regions and gives the ascending order
        // the summary promises.
        var set = new SortedSet<uint>();
        foreach (var (address, length) in regions)
        {
            if (length <= 0) continue;
            // The bound is the region's last byte, so a region ending exactly on a boundary does
            // not pull in the next section. Example: address 4090, length 10 gives sections 0 and
            // 4096.
            for (uint s = SectionOf(address); s <= SectionOf(address + length - 1); s += SectionSize)
            {
                if (!alreadyHeld.Contains(s)) set.Add(s);
            }
        }
        return set.ToList();
    }

    /// <summary>
    /// Extracts the bytes covering [<paramref name="address"/>,
    /// <paramref name="address"/>+<paramref name="length"/>) from <paramref name="sections"/>
    /// (keyed by 4 KB base address), or null if any needed section is missing or too short.
    /// </summary>
    public static byte[]? Slice(IReadOnlyDictionary<uint, byte[]> sections, int address, int length)
    {
        var output = new byte[length];
        var copied = 0;
        while (copied < length)
        {
            var abs = address + copied;
            var baseAddr = SectionOf(abs);
            if (!sections.TryGetValue(baseAddr, out var section)) return null;
            var offset = abs - (int)baseAddr;
            var take = Math.Min(length - copied, section.Length - offset);
            // A section shorter than the offset inside it gives take <= 0. Returning null here
            // also stops the loop from running forever on a truncated section.
            if (take <= 0) return null;
            section.AsSpan(offset, take).CopyTo(output.AsSpan(copied));
            copied += take;
        }
        return output;
    }
}
