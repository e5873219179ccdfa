using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELVARIO.Shared.Logging;

/// <summary>
/// Constants and the header line of the log envelope format. Each segment starts with a
/// <c>{"melvarioLog":...}</c> header line that names the algorithms, the key id and the writer's
/// ephemeral public key.
/// </summary>
public static class LogEnvelopeFormat
{
    public const int CurrentVersion = 1;
    public const string ContentAlgorithm = "A256GCM";
    public const string WrapAlgorithm = "ECDH-ES-P256";
    public const int NonceBytes = 12;
    public const int TagBytes = 16;
    public const int ContentKeyBytes = 32;

    /// <summary>
    /// LooksLikeHeader matches this exact text, so Serialize must emit melvarioLog first with no
    /// space before its value.
    /// </summary>
    private const string HeaderPrefix = "{\"melvarioLog\":";

    /// <summary>
    /// Never ignoring nulls means a null key id is still written, as "kid":null.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>True when the line (ignoring a BOM and leading whitespace) starts like a segment header.</summary>
    public static bool LooksLikeHeader(string line) =>
        line.AsSpan().TrimStart('\uFEFF').TrimStart().StartsWith(HeaderPrefix.AsSpan(), StringComparison.Ordinal);

    /// <summary>
    /// Property order is the output order; melvarioLog must stay first so the line starts with
    /// HeaderPrefix.
    /// </summary>
    public static string Serialize(LogEnvelopeHeader header) =>
        JsonSerializer.Serialize(new
        {
            melvarioLog = header.Version,
            alg = header.ContentAlgorithm,
            wrap = header.WrapAlgorithm,
            kid = header.KeyId,
            wk = header.WrappedKeyBase64,
        }, HeaderJson);

    /// <summary>
    /// Parses a header line; returns null when the line is not a header, is not valid JSON, or names
    /// a version or algorithm this reader does not support.
    /// </summary>
    public static LogEnvelopeHeader? TryParse(string line)
    {
        if (!LooksLikeHeader(line)) return null;
        try
        {
            // Strip the BOM and surrounding whitespace the same way LooksLikeHeader does before
            // parsing.
            using var doc = JsonDocument.Parse(line.AsSpan().TrimStart('\uFEFF').Trim().ToString());
            var root = doc.RootElement;
            // A missing or non-integer version becomes 0, which then fails the CurrentVersion
            // check.
            int version = root.TryGetProperty("melvarioLog", out var versionElement)
                          && versionElement.TryGetInt32(out var parsedVersion) ? parsedVersion : 0;
            string? alg = root.TryGetProperty("alg", out var algElement) ? algElement.GetString() : null;
            string? wrap = root.TryGetProperty("wrap", out var wrapElement) ? wrapElement.GetString() : null;
            string? kid = root.TryGetProperty("kid", out var kidElement) ? kidElement.GetString() : null;
            string? wk = root.TryGetProperty("wk", out var wkElement) ? wkElement.GetString() : null;

            if (version != CurrentVersion) return null;
            if (alg != ContentAlgorithm) return null;
            if (wrap != WrapAlgorithm) return null;
            // A missing kid becomes "", but wk is required because the reader uses it as the
            // associated data.
            if (string.IsNullOrEmpty(wk)) return null;
            return new LogEnvelopeHeader(version, alg, wrap, kid ?? "", wk);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, so a bad header only costs its own segment.
            return null;
        }
    }
}
