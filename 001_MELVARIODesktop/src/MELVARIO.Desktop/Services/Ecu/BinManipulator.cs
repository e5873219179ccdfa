using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Reads and manipulates the identity regions of ECU .bin images.
/// </summary>
public static class BinManipulator
{
    // Region offsets come from the variant map for the bin's length
    // (MELVARIO.Shared.Ecu.BinRegionMap) unless a map is supplied.
    private const int AlnovexLength = 16;
    private const int KeyLength = 16;
    private const int TuneIdLength = 8;
    private const int AuditLength = 64;
    public const int TailLength = 256;
    /// <summary>
    /// Tail layout relative to the last 256 bytes: Alnovex 64-79, key 96-111, tune ID 112-119,
    /// audit 128-191. Bytes 80-95 and 120-127 are not read.
    /// </summary>
    private const int TailAlnovexRel = 64;
    private const int TailKeyRel = 96;
    private const int TailTuneIdRel = 112;
    private const int TailAuditRel = 128;
    /// <summary>
    /// The meta block spans 261888-262007, which contains the model number at 261986-261995. The
    /// serial ends at 262144, outside this block.
    /// </summary>
    private const int MetaBlockStart = 261888;
    private const int MetaBlockLength = 120;

    // The ECU part string lives inside the meta block at 261986-261995; the
    // serial at 262138 through 262143 starts with "HA".
    private const int ModelNumberOffset = 261986;
    private const int ModelNumberLength = 10;
    private const int SerialNumberOffset = 262138;
    private const int SerialNumberLength = 6;

    // The variant map for a dump: the caller-supplied one when present, else the
    // length default.
    private static BinRegionMap MapFor(int binLen, BinRegionMap? map) => map ?? BinRegionMap.ForBinLength(binLen);

    /// <summary>
    /// Offsets are resolved on every call from the bin's length, so the same helpers serve every
    /// variant length that BinRegionMap knows.
    /// </summary>
    private static int AlnovexOffset(int binLen, BinRegionMap? map = null) => MapFor(binLen, map).Alnovex;
    private static int KeyOffset(int binLen, BinRegionMap? map = null) => MapFor(binLen, map).Key;
    private static int TuneIdOffset(int binLen, BinRegionMap? map = null) => MapFor(binLen, map).TuneId;
    private static int AuditOffset(int binLen, BinRegionMap? map = null) => MapFor(binLen, map).Audit;

    /// <summary>
    /// An all-FF region is always blank. All-zero counts as blank only when zeroIsBlank is set, as
    /// it is for the key slots. An empty region leaves both flags true and returns null.
    /// </summary>
    private static string? HexOrNull(ReadOnlySpan<byte> region, bool zeroIsBlank)
    {
        var allFF = true;
        var allZero = true;
        foreach (var b in region)
        {
            if (b != 0xFF) allFF = false;
            if (b != 0x00) allZero = false;
        }
        if (allFF || (zeroIsBlank && allZero)) return null;
        return Convert.ToHexString(region).ToLowerInvariant();
    }

    // Per-region normalisation to null:
    //   WL    all-FF or all-0 => null
    //   KEY   all-FF or all-0 => null
    //   ID    all-FF => null
    //   audit all-FF => null
    public static string? GetAlnovexKeyHex(byte[] bin, BinRegionMap? map = null) =>
        HexOrNull(bin.AsSpan(AlnovexOffset(bin.Length, map), AlnovexLength), zeroIsBlank: true);

    public static string? GetLicenceKeyHex(byte[] bin, BinRegionMap? map = null) =>
        HexOrNull(bin.AsSpan(KeyOffset(bin.Length, map), KeyLength), zeroIsBlank: true);

    /// <summary>
    /// The tune ID region as lowercase hex, or null if blank (all FF).
    /// </summary>
    public static string? GetTuneIdHex(byte[] bin, BinRegionMap? map = null) =>
        HexOrNull(bin.AsSpan(TuneIdOffset(bin.Length, map), TuneIdLength), zeroIsBlank: false);

    /// <summary>
    /// The 64-byte audit block as lowercase hex, or null if untouched (all FF).
    /// </summary>
    public static string? GetAuditBlockHex(byte[] bin, BinRegionMap? map = null) =>
        HexOrNull(bin.AsSpan(AuditOffset(bin.Length, map), AuditLength), zeroIsBlank: false);

    /// <summary>
    /// The ECU model number read from the bin's meta block: marker discovery
    /// first, then the fixed model-number offset as fallback. Null when neither
    /// finds one.
    /// </summary>
    public static string? ReadModelNumber(byte[] bin) =>
        ScanPartNumber(bin) ?? AsciiOrNull(bin, ModelNumberOffset, ModelNumberLength);

    /// <summary>
    /// The raw (un-normalised) model number found by scanning the meta block,
    /// for diagnostics. Null when the bin is too short or nothing is found.
    /// </summary>
    public static string? ReadModelNumberForDiagnostics(byte[] bin)
    {
        // AsSpan would throw on a short dump, so a dump too short to hold the whole meta block
        // gives null instead.
        if (bin.Length < MetaBlockStart + MetaBlockLength) return null;
        var scan = ModelScanOptions.Default with { WindowStartAddress = MetaBlockStart, WindowEndAddress = MetaBlockStart + MetaBlockLength - 1 };
        return ModelMarkerScanner.Scan(bin.AsSpan(MetaBlockStart, MetaBlockLength), MetaBlockStart, scan)?.RawModelNumber;
    }

    /// <summary>
    /// The serial number from the bin, or null unless it is an ASCII string
    /// starting with "HA".
    /// </summary>
    public static string? ReadSerial(byte[] bin)
    {
        var serial = AsciiOrNull(bin, SerialNumberOffset, SerialNumberLength);
        // Ordinal comparison, so "ha" or culture-specific casing never passes.
        if (serial == null || !serial.StartsWith("HA", StringComparison.Ordinal)) return null;
        return serial;
    }

    /// <summary>
    /// Marker discovery over the 120-byte meta block.
    /// </summary>
    private static string? ScanPartNumber(byte[] bin)
    {
        if (bin.Length < MetaBlockStart + MetaBlockLength) return null;
        return ModelMarkerScanner.Scan(
                bin.AsSpan(MetaBlockStart, MetaBlockLength),
                MetaBlockStart,
                ModelScanOptions.Default)?
            .ModelNumber;
    }

    private static bool IsAlnum(string s)
    {
        foreach (var c in s)
        {
            if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
        }
        return true;
    }

    /// <summary>
    /// A 0x00 or 0xFF byte ends the field early. Any other byte outside printable ASCII rejects the
    /// whole field. A terminator in the first byte gives null. Example: "HA1234" fills all 6 bytes
    /// with no terminator.
    /// </summary>
    private static string? AsciiOrNull(byte[] bin, int offset, int len)
    {
        if (bin.Length < offset + len) return null;
        var chars = new char[len];
        var count = 0;
        for (var i = 0; i < len; i++)
        {
            var b = bin[offset + i];
            if (b == 0x00 || b == 0xFF) break;
            if (b < 0x20 || b > 0x7E) return null;
            chars[count++] = (char)b;
        }
        return count > 0 ? new string(chars, 0, count) : null;
    }

    /// <summary>Alnovex key hex from the last 256 bytes of a dump, or null if blank.</summary>
    public static string? AlnovexKeyHexFromTail(ReadOnlySpan<byte> tail) =>
        SliceOrNull(tail, TailAlnovexRel, AlnovexLength, zeroIsBlank: true);

    /// <summary>Licence key hex from the last 256 bytes of a dump, or null if blank.</summary>
    public static string? LicenceKeyHexFromTail(ReadOnlySpan<byte> tail) =>
        SliceOrNull(tail, TailKeyRel, KeyLength, zeroIsBlank: true);

    /// <summary>Tune ID hex from the last 256 bytes of a dump, or null if blank.</summary>
    public static string? TuneIdHexFromTail(ReadOnlySpan<byte> tail) => SliceOrNull(tail, TailTuneIdRel, TuneIdLength, zeroIsBlank: false);

    /// <summary>Audit block hex from the last 256 bytes of a dump, or null if untouched.</summary>
    public static string? AuditBlockHexFromTail(ReadOnlySpan<byte> tail) => SliceOrNull(tail, TailAuditRel, AuditLength, zeroIsBlank: false);

    private static string? SliceOrNull(ReadOnlySpan<byte> tail, int rel, int len, bool zeroIsBlank)
    {
        // Input too short for the slice returns null rather than throwing, so truncated tails and
        // blocks read as blank.
        if (tail.Length < rel + len) return null;
        return HexOrNull(tail.Slice(rel, len), zeroIsBlank);
    }

    /// <summary>
    /// Identity-region hex from a raw block with an explicit blank policy.
    /// </summary>
    public static string? IdentityRegionHex(ReadOnlySpan<byte> region, bool zeroIsBlank) => HexOrNull(region, zeroIsBlank);

    /// <summary>Licence key hex from an MELVARIO block (block[0:16]), or null if blank.</summary>
    public static string? LicenceKeyHexFromMelvarioBlock(ReadOnlySpan<byte> block) =>
        SliceOrNull(block, 0, KeyLength, zeroIsBlank: true);

    /// <summary>Tune ID hex from an MELVARIO block (block[16:24]), or null if blank.</summary>
    public static string? TuneIdHexFromMelvarioBlock(ReadOnlySpan<byte> block) =>
        SliceOrNull(block, KeyLength, TuneIdLength, zeroIsBlank: false);

    /// <summary>Audit hex from an MELVARIO block (block[32:96]), or null if untouched.</summary>
    public static string? AuditBlockHexFromMelvarioBlock(ReadOnlySpan<byte> block) =>
        SliceOrNull(block, 32, AuditLength, zeroIsBlank: false);

    /// <summary>Licence key hex from the first 16 bytes, or null if too short or blank.</summary>
    public static string? LicenceKeyHexFromBytes(ReadOnlySpan<byte> key)
    {
        if (key.Length < KeyLength) return null;
        return HexOrNull(key.Slice(0, KeyLength), zeroIsBlank: true);
    }

    /// <summary>
    /// True if <paramref name="offset"/> falls inside any of the supplied
    /// (starting offset, length) ranges.
    /// </summary>
    public static bool IsInRanges(IReadOnlyList<(int Offset, int Length)>? ranges, int offset)
    {
        // A null list ignores nothing, so every differing byte counts.
        if (ranges == null) return false;
        for (int i = 0; i < ranges.Count; i++)
        {
            // Each range is half-open: Offset is included and Offset + Length is not.
            if (offset >= ranges[i].Offset && offset < ranges[i].Offset + ranges[i].Length)
                return true;
        }
        return false;
    }

    /// <summary>
    /// First byte where a written bin differs from its post-write readback, or
    /// null if they match outside the ignored ranges.
    /// </summary>
    /// <exception cref="InvalidOperationException">The readback came back at the wrong length, so the ECU was not fully read back.</exception>
    public static BinMismatch? FirstMismatch(byte[] expected, byte[] actual, IReadOnlyList<(int Offset, int Length)>? ignoreRanges)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(actual);
        // The lengths are checked before the loop because it indexes both arrays by expected's
        // length. A short readback would otherwise throw, and a long one would hide its extra
        // bytes.
        if (actual.Length != expected.Length)
            throw new InvalidOperationException(
                $"Read-back is {actual.Length} bytes, expected {expected.Length}; the ECU was not fully read.");

        for (int i = 0; i < expected.Length; i++)
        {
            // The ranges are searched only for bytes that differ, which keeps the common matching
            // case cheap.
            if (expected[i] != actual[i] && !IsInRanges(ignoreRanges, i))
                return new BinMismatch(i, expected[i], actual[i]);
        }
        return null;
    }

    /// <summary>A differing byte: the offset and what was written vs what came back.</summary>
    public readonly record struct BinMismatch(int Offset, byte Expected, byte Actual);

    /// <summary>
    /// The verify ignore-list for a bin, from the shared MELVARIO.Shared.Ecu.VerifyMask.
    /// </summary>
    public static IReadOnlyList<(int Offset, int Length)> VerifyMaskRegions(int binLen, BinRegionMap? map = null) =>
        VerifyMask.Regions(binLen, map);

    /// <summary>
    /// Body-only compare honouring a per-file ignore list.
    /// </summary>
    public static bool BodyMatches(byte[] a, byte[] b, IReadOnlyList<(int Offset, int Length)>? ignore) =>
        VerifyMask.BodyMatches(a, b, ignore);

    /// <summary>
    /// Stamps the checksum onto an already-injected image.
    /// </summary>
    public static void RecalculateChecksum(byte[] bin, int? checksumType)
    {
        // Under PrepareLicensedBin this throw comes after the key, audit and Alnovex bytes are
        // already written into the caller's array. The array is left modified but unstamped.
        if (checksumType == null)
            throw new InvalidOperationException(
                "This ECU model has no checksum type recorded, so the bin cannot be stamped " +
                "after the licence key and audit block are injected. Writing it would put an " +
                "image with an invalid checksum on the ECU. Set the model's Checksum Type in " +
                "the Admin Portal and try again.");
        YamahaBinChecksum.Stamp(bin, checksumType.Value);
    }

    /// <summary>
    /// Injects the licence key, audit block and Alnovex key into a bin, in memory,
    /// and stamps the checksum.
    /// </summary>
    public static void PrepareLicensedBin(byte[] bin, Guid licenceKey, byte[] auditBlock, int? checksumType, string? alnovexKeyHex = null, BinRegionMap? map = null)
    {
        // Stamping runs last so it sees the final injected bytes. Injecting anything after it
        // would leave the stamp describing a different image.
        InjectLicenceKey(bin, licenceKey, map);
        InjectAuditBlock(bin, auditBlock, map);
        SetAlnovexKey(bin, alnovexKeyHex, map);
        RecalculateChecksum(bin, checksumType);
    }

    /// <summary>
    /// Array.Copy throws if the bytes from ToChipBytes are shorter than KeyLength. It copies only
    /// the first 16 bytes if they are longer.
    /// </summary>
    public static void InjectLicenceKey(byte[] bin, Guid licenceKey, BinRegionMap? map = null) =>
        Array.Copy(LicenceKeyCodec.ToChipBytes(licenceKey), 0, bin, KeyOffset(bin.Length, map), KeyLength);

    /// <summary>
    /// Replaces the 16-byte Alnovex Key slot (hex). Null, blank or unparseable
    /// input resets the slot to all-FF.
    /// </summary>
    public static void SetAlnovexKey(byte[] bin, string? alnovexKeyHex, BinRegionMap? map = null)
    {
        var dest = bin.AsSpan(AlnovexOffset(bin.Length, map), AlnovexLength);
        byte[]? key = null;
        if (!string.IsNullOrWhiteSpace(alnovexKeyHex))
        {
            try
            {
                // FromHexString throws FormatException on an odd length or non-hex characters.
                // Valid hex of the wrong length, anything other than 32 hex digits, is also
                // treated as blank.
                var parsed = Convert.FromHexString(alnovexKeyHex);
                if (parsed.Length == AlnovexLength)
                    key = parsed;
            }
            catch (FormatException) { /* unparseable hex - fall through to blank */ }
        }

        // A reset writes all-FF, which GetAlnovexKeyHex reads back as null.
        if (key == null)
            dest.Fill(0xFF); // never-set Alnovex reset
        else
            key.CopyTo(dest);
    }

    public static void InjectAuditBlock(byte[] bin, byte[] auditBlock, BinRegionMap? map = null)
    {
        // The audit block must be exactly 64 bytes. A shorter or longer block is rejected rather
        // than truncated or partly copied.
        if (auditBlock.Length != AuditLength)
            throw new ArgumentException($"Audit block must be {AuditLength} bytes.", nameof(auditBlock));
        Array.Copy(auditBlock, 0, bin, AuditOffset(bin.Length, map), AuditLength);
    }

    /// <summary>
    /// The byte ranges a licence write rewrites: the licence key and the audit block.
    /// </summary>
    public static IReadOnlyList<(int Offset, int Length)> WrittenRegions(int binLen, BinRegionMap? map = null) =>
        new[] { (KeyOffset(binLen, map), KeyLength), (AuditOffset(binLen, map), AuditLength) };
}
