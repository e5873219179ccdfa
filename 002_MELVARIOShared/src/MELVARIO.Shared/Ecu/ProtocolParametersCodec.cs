/*
 * Turns ProtocolParameters into JSON and back, validating what comes in. ToJson serialises with
 * the shared Options and returns null when the record is null or every member is null. TryParse
 * treats blank input as success with no parameters. Otherwise it deserialises with the same
 * Options and checks the bin size, each region, the detection block and the RC-reset block in that
 * order, stopping at the first problem with a message. Because both directions share one options
 * object, anything ToJson writes uses the property names TryParse reads.
 */
using System.Text.Json;

namespace MELVARIO.Shared.Ecu;

/// <summary>
/// (De)serialisation of <see cref="ProtocolParameters"/>, so the JSON shape has
/// a single definition. The JSON is client-supplied, so <see cref="TryParse"/>
/// validates rather than trusting it.
/// </summary>
public static class ProtocolParametersCodec
{
    /// <summary>
    /// Property names are written in camel case and matched case-insensitively on read, so
    /// "binSizeBytes" and "BinSizeBytes" both bind. Null members are left out of the output, so
    /// absent blocks simply don't appear.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The JSON for <paramref name="parameters"/>, or null when the family has
    /// nothing to record (no bin size, no regions, no detection and no RC reset).
    /// Callers treat null as "no protocol parameters" and store nothing.
    /// </summary>
    public static string? ToJson(ProtocolParameters? parameters)
    {
        if (parameters is null) return null;
        // With WhenWritingNull an all-null record would serialise to "{}"; returning null instead
        // lets callers store nothing.
        if (parameters.BinSizeBytes is null && parameters.Regions is null
            && parameters.Detection is null && parameters.RcReset is null)
            return null;

        return JsonSerializer.Serialize(parameters, Options);
    }

    /// <summary>
    /// Parses and validates a client-supplied document. Returns true with a null
    /// <paramref name="parameters"/> for a null or empty input (the family
    /// genuinely has no recorded parameters); false with <paramref name="error"/>
    /// for malformed JSON or any impossible geometry.
    /// </summary>
    public static bool TryParse(string? json, out ProtocolParameters? parameters, out string? error)
    {
        parameters = null;
        error = null;

        // A blank document is valid and means no parameters, which is distinct from the false
        // result for a bad document.
        if (string.IsNullOrWhiteSpace(json))
            return true;

        ProtocolParameters? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ProtocolParameters>(json, Options);
        }
        catch (JsonException e)
        {
            error = $"protocol parameters are not valid JSON: {e.Message}";
            return false;
        }

        // Deserialize yields null for the JSON literal null, which is rejected rather than treated
        // like blank input.
        if (parsed is null)
        {
            error = "protocol parameters deserialised to nothing.";
            return false;
        }

        if (parsed.BinSizeBytes is { } binSize && binSize <= 0)
        {
            error = "binSizeBytes must be greater than zero.";
            return false;
        }

        if (parsed.Regions is { } regions)
        {
            foreach (var (name, region) in new[]
            {
                ("alnovexKey", regions.AlnovexKey),
                ("licenceKey", regions.LicenceKey),
                ("tuneId", regions.TuneId),
                ("auditBlock", regions.AuditBlock),
            })
            {
                // The record declares these members non-nullable, but a region missing from the
                // JSON still deserialises as null, so each one is checked.
                if (region is null)
                {
                    error = $"regions.{name} is missing.";
                    return false;
                }

                if (region.Length <= 0)
                {
                    error = $"regions.{name}.length must be greater than zero.";
                    return false;
                }

                if (region.OffsetFromEnd <= 0)
                {
                    error = $"regions.{name}.offsetFromEnd must be greater than zero.";
                    return false;
                }

                // The region starts OffsetFromEnd bytes before the end, so it needs Length <=
                // OffsetFromEnd. For example, offset 160 and length 16 ends 144 bytes before the
                // end, while offset 10 and length 16 would overrun by 6.
                if (region.Length > region.OffsetFromEnd)
                {
                    error = $"regions.{name} runs past the end of the image " +
                            $"(offsetFromEnd {region.OffsetFromEnd}, length {region.Length}).";
                    return false;
                }

                // This check applies only when a bin size is present. An offset equal to the size
                // places the region at byte 0.
                if (parsed.BinSizeBytes is { } size && region.OffsetFromEnd > size)
                {
                    error = $"regions.{name}.offsetFromEnd ({region.OffsetFromEnd}) exceeds " +
                            $"binSizeBytes ({size}).";
                    return false;
                }
            }
        }

        if (parsed.Detection is { } detection)
        {
            if (detection.WindowStartAddress < 0 || detection.WindowEndAddress < 0)
            {
                error = "detection window addresses must not be negative.";
                return false;
            }

            // The end must be strictly after the start, so a window of one address is rejected;
            // the seeded 0x03FF1E..0x03FF6B passes.
            if (detection.WindowEndAddress <= detection.WindowStartAddress)
            {
                error = "detection.windowEndAddress must be greater than windowStartAddress.";
                return false;
            }

            if (detection.Markers is null || detection.Markers.Length == 0)
            {
                error = "detection.markers must contain at least one marker.";
                return false;
            }

            foreach (var marker in detection.Markers)
            {
                // Only the marker's length is checked here. A null entry fails through
                // IsNullOrEmpty rather than throwing on Length.
                if (string.IsNullOrEmpty(marker) || marker.Length != ModelScanConfig.MarkerLength)
                {
                    error = $"detection marker '{marker}' must be exactly " +
                            $"{ModelScanConfig.MarkerLength} characters.";
                    return false;
                }
            }
        }

        if (parsed.RcReset is { } rcReset)
        {
            if (rcReset.SupportedSccs is null || rcReset.SupportedSccs.Length == 0)
            {
                error = "rcReset.supportedSccs must contain at least one SCC. " +
                        "Omit the rcReset block entirely for a protocol that does not support RC reset.";
                return false;
            }

            // Duplicates are detected by comparing counts: [19, 20, 19] has 2 distinct values
            // against a length of 3, so it is rejected.
            if (rcReset.SupportedSccs.Distinct().Count() != rcReset.SupportedSccs.Length)
            {
                error = "rcReset.supportedSccs contains duplicates.";
                return false;
            }
        }

        // The out value is set only after every check passes, so a false result always leaves
        // parameters null.
        parameters = parsed;
        return true;
    }
}
