using System.Globalization;
using System.Text.Json;
using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Parsing and role constants for the model-number auto-detection parameters.
///
/// Role conventions:
/// <list type="bullet">
///   <item>The FIRST marker is the CANONICAL one and must be an exact literal.</item>
///   <item>Any <see cref="Wildcard"/> position in a marker matches any
///   alphanumeric character.</item>
/// </list>
///
/// Both documents are client-authored and validated here.
/// </summary>
public static class ModelScanConfig
{
    /// <summary><c>ProtocolParameter</c> key for the window document.</summary>
    public const string WindowKey = "model_scan_window";

    /// <summary><c>ProtocolParameter</c> key for the markers document.</summary>
    public const string MarkersKey = "model_scan_markers";

    /// <summary>Characters before the marker that start the model number.</summary>
    public const int PrefixLength = 3;

    /// <summary>
    /// Every marker must be exactly this length (5) — see <see cref="TryParseMarkers"/>.
    /// </summary>
    public const int MarkerLength = 5;

    /// <summary>Characters after the marker that complete the model number.</summary>
    public const int SuffixLength = 2;

    /// <summary>10 by construction: prefix + marker + suffix.</summary>
    public const int ModelNumberLength = PrefixLength + MarkerLength + SuffixLength;

    /// <summary>Matches any alphanumeric character at that position in a marker.</summary>
    public const char Wildcard = '.';

    /// <summary>
    /// Parses and validates both documents. Returns false with <paramref name="error"/>
    /// rather than throwing.
    /// </summary>
    public static bool TryParse(string? windowJson, string? markersJson,
                                out ModelScanConfigDto? config, out string? error)
    {
        // config stays null on every failure; error comes from whichever step failed.
        config = null;

        // The window is checked before the markers, so when both documents are bad only the window
        // error is reported.
        if (!TryParseWindow(windowJson, out var start, out var end, out error)) return false;
        if (!TryParseMarkers(markersJson, out var markers, out error)) return false;

        config = new ModelScanConfigDto(start, end, markers);
        return true;
    }

    /// <summary>
    /// Parses the window document: a JSON object whose <c>startAddress</c> and
    /// <c>endAddress</c> are "0x&lt;hex&gt;" strings or non-negative integers.
    /// Both ends must be present and the window must be at least
    /// <see cref="ModelNumberLength"/> bytes — anything shorter cannot hold a
    /// model number.
    /// </summary>
    public static bool TryParseWindow(string? json, out int start, out int end, out string? error)
    {
        // If endAddress fails after startAddress succeeded, start keeps its parsed value, so read
        // the outs only on a true return.
        start = end = 0;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = $"'{WindowKey}' is missing or empty.";
            return false;
        }

        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException e)
        {
            error = $"'{WindowKey}' is not valid JSON: {e.Message}";
            return false;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            error = $"'{WindowKey}' must be a JSON object with startAddress and endAddress.";
            return false;
        }

        if (!TryReadAddress(root, "startAddress", out start, out error)) return false;
        if (!TryReadAddress(root, "endAddress", out end, out error)) return false;

        // Both ends are inclusive, hence the +1. The seeded window 0x03FF1E..0x03FF6B spans 0x4D +
        // 1 = 78 bytes. An end before the start gives a span of zero or less and fails here too.
        if (end - start + 1 < ModelNumberLength)
        {
            error = $"'{WindowKey}' spans {end - start + 1} byte(s); it must be at least " +
                    $"{ModelNumberLength} to hold a model number.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Parses the markers document: a JSON array of strings of exactly
    /// <see cref="MarkerLength"/> characters ([A-Z0-9] plus <see cref="Wildcard"/>).
    /// The first marker is the canonical one and cannot be a wildcard pattern.
    /// </summary>
    public static bool TryParseMarkers(string? json, out string[] markers, out string? error)
    {
        markers = [];

        if (string.IsNullOrWhiteSpace(json))
        {
            error = $"'{MarkersKey}' is missing or empty.";
            return false;
        }

        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException e)
        {
            error = $"'{MarkersKey}' is not valid JSON: {e.Message}";
            return false;
        }

        if (root.ValueKind != JsonValueKind.Array)
        {
            error = $"'{MarkersKey}' must be a JSON array of {MarkerLength}-character markers.";
            return false;
        }

        var list = new List<string>();
        foreach (var element in root.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                error = $"'{MarkersKey}' must contain only strings.";
                return false;
            }

            // The element is already known to be a string. The empty fallback simply fails the
            // length check below.
            var marker = element.GetString() ?? "";
            if (marker.Length != MarkerLength)
            {
                error = $"Marker '{marker}' is {marker.Length} character(s); every marker must be " +
                        $"exactly {MarkerLength}.";
                return false;
            }
            foreach (var c in marker)
            {
                // Only upper-case ASCII counts as alphanumeric, so lower-case letters are rejected
                // rather than folded to upper case.
                if (c != Wildcard && !IsAlphanumeric(c))
                {
                    error = $"Marker '{marker}' contains '{c}'. Markers may hold A-Z, 0-9 and " +
                            $"'{Wildcard}' (any one alphanumeric character).";
                    return false;
                }
            }
            // Order is kept so index 0 stays the canonical marker. Repeated markers are not
            // rejected.
            list.Add(marker);
        }

        // An empty array passes the loop without error, so it has to be caught here.
        if (list.Count == 0)
        {
            error = $"'{MarkersKey}' is empty; detection needs at least the canonical marker.";
            return false;
        }

        // Later markers may use wildcards (the seeded "SC..A" is one). Only the canonical one must
        // be literal.
        if (list[0].Contains(Wildcard))
        {
            error = $"The first marker is the CANONICAL one substituted into the model number, so it " +
                    $"cannot contain '{Wildcard}'. Put the literal marker first.";
            return false;
        }

        markers = list.ToArray();
        error = null;
        return true;
    }

    // Accepts "0x<hex>" strings. A number is allowed as an escape hatch but
    // rejected if negative.
    private static bool TryReadAddress(JsonElement root, string name, out int value, out string? error)
    {
        value = 0;

        if (!root.TryGetProperty(name, out var element))
        {
            error = $"'{WindowKey}' is missing '{name}'.";
            return false;
        }

        // TryGetInt32 fails for fractions and for values outside int range, and negatives fail the
        // >= 0 test. All of these fall through to the shared error below.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value) && value >= 0)
        {
            error = null;
            return true;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            // Surrounding whitespace is ignored. The prefix may be "0x" or "0X".
            var text = (element.GetString() ?? "").Trim();
            // HexNumber parses into int as a bit pattern, so "0xFFFFFFFF" becomes -1 and is
            // rejected by the >= 0 test.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(text.AsSpan(2), NumberStyles.HexNumber,
                             CultureInfo.InvariantCulture, out value) && value >= 0)
            {
                error = null;
                return true;
            }
        }

        error = $"'{name}' must be a hex string with a 0x prefix (e.g. \"0x03FF1E\") or a number.";
        return false;
    }

    private static bool IsAlphanumeric(char c) =>
        (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9');
}
