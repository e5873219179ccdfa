using System.Linq;
using System.Text;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Finds the configuration marker inside an ECU image.
///
/// Deliberately unaware of the device, the database and the network: a pure
/// function that takes bytes plus options and answers with a result or null.
/// </summary>
public static class ModelMarkerScanner
{
    private const int PrefixLength = 3;

    private const int MarkerLength = 5;

    private const int SuffixLength = 2;

    public const int ModelNumberLength = PrefixLength + MarkerLength + SuffixLength;

    /// <summary>
    /// Returns the first match at the lowest address; blockBaseAddress is the image address of
    /// block[0].
    /// </summary>
    public static ModelScanResult? Scan(ReadOnlySpan<byte> block, int blockBaseAddress, ModelScanOptions options)
    {
        if (options.Markers.Count == 0) return null;

        var range = options.Markers[0];
        // This is the last marker start that still leaves room for the suffix; a 20-byte block
        // gives 13.
        var latest = block.Length - MarkerLength - SuffixLength;

        // Starting at PrefixLength keeps the prefix slice inside the block.
        for (var markerIndex = PrefixLength; markerIndex <= latest; markerIndex++)
        {
            // Address of the prefix's first byte: base 0x3FF00 with markerIndex 3 gives 0x3FF00.
            var absoluteStart = blockBaseAddress + markerIndex - PrefixLength;
            var absoluteEnd = absoluteStart + ModelNumberLength - 1;

            if (absoluteStart < options.WindowStartAddress)
                continue;

            // Addresses only grow with the index, so once the end passes the inclusive window, no
            // later candidate can fit.
            if (absoluteEnd > options.WindowEndAddress)
                break;

            var candidate = block.Slice(markerIndex, MarkerLength);

            var recognised = false;

            foreach (var marker in options.Markers)
            {
                if (MarkerMatches(candidate, marker))
                {
                    recognised = true;
                    break;
                }
            }

            if (!recognised) continue;

            var prefix = Ascii(block.Slice(markerIndex - PrefixLength, PrefixLength));
            var suffix = Ascii(block.Slice(markerIndex + MarkerLength, SuffixLength));

            if (!IsAlphanumeric(prefix) || !IsAlphanumeric(suffix))
                continue;

            var raw = Ascii(candidate);

            // Any matching marker is reported as the canonical first marker; the bytes actually
            // found stay in RawMarker.
            return new ModelScanResult(prefix + range + suffix, raw, absoluteStart);
        }

        return null;
    }

    /// <summary>
    /// Rewrites a model number that carried any recognised marker so that it
    /// carries the canonical marker, while leaving every other character
    /// exactly as the caller supplied it.
    ///
    /// Returns the input unchanged when no configured marker matches, when the
    /// string is not a 10-character part number, or when there are no markers
    /// configured to compare against.
    /// </summary>
    public static string? CanonicaliseMarker(string? partNumber, IReadOnlyList<string> markers)
    {
        if (partNumber is null || markers.Count == 0)
            return partNumber;

        var trimmed = partNumber.Trim();

        // Length is checked after trimming, but a mismatch returns the untrimmed input.
        if (trimmed.Length != ModelNumberLength)
            return partNumber;

        // ASCII bytes rather than chars so the comparison goes through the same
        // wildcard logic as the scan.
        var candidate = System.Text.Encoding.ASCII.GetBytes(trimmed.Substring(PrefixLength, MarkerLength).ToUpperInvariant());

        foreach (var marker in markers)
        {
            if (MarkerMatches(candidate, marker))
                return string.Concat(trimmed.AsSpan(0, PrefixLength), markers[0], trimmed.AsSpan(PrefixLength + MarkerLength));
        }

        return partNumber;
    }

    private static bool MarkerMatches(ReadOnlySpan<byte> candidate, string pattern)
    {
        // Patterns of any other length never match.
        if (pattern.Length != MarkerLength) return false;

        for (var i = 0; i < MarkerLength; i++)
        {
            var b = (char)candidate[i];

            if (pattern[i] == '.')
            {
                if (!IsAlphanumeric(b)) return false;

                continue;
            }

            if (b != pattern[i]) return false;
        }

        return true;
    }

    private static string Ascii(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes);

    /// <summary>
    /// Lowercase letters fail, so only uppercase ASCII and digits are accepted.
    /// </summary>
    private static bool IsAlphanumeric(char c) => c is >= 'A' and <= 'Z' || c is >= '0' and <= '9';

    private static bool IsAlphanumeric(string s) => s.All(IsAlphanumeric);
}
