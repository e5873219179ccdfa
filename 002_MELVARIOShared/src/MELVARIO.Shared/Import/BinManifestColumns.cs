namespace MELVARIO.Shared.Import;

/// <summary>
/// The list of manifest columns the bin import reads, the columns it requires, and the hints given
/// for retired column names.
/// </summary>
public static class BinManifestColumns
{
    /// <summary>
    /// One message shared by ecu_model, licence_group and display_name, so the three hints always
    /// read the same.
    /// </summary>
    private const string NameItOnce = "is not used any more: name the variant in tune_variant, by its Display Name as the Tune Variants screen shows it";

    /// <summary>Every column the manifest may carry.</summary>
    public static readonly IReadOnlyList<string> Read = ["tune_variant", "comments", "file"];

    /// <summary>The only manifest columns a bin import insists on.</summary>
    public static readonly IReadOnlyList<string> Required = ["tune_variant", "file"];

    /// <summary>Retired column names, mapped to what the operator is told about each.</summary>
    private static readonly Dictionary<string, string> Hints =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["version_label"] = "is not used: the system numbers each bin for its tune variant itself (v1, v2, ...)",
            ["version"] = "is not used: the system numbers each bin for its tune variant itself (v1, v2, ...)",
            ["ecu_model"] = NameItOnce,
            ["licence_group"] = NameItOnce,
            ["display_name"] = NameItOnce,
            ["description"] = "is not a column of this import: the bin's note is 'comments' (a tune variant's Comments go in template 06)",
        };

    /// <summary>
    /// The rejection for a manifest that carries a column this import does not read, or null when
    /// every non-blank header is read. Retired names get their hint; other names a generic note.
    /// </summary>
    public static string? Unread(IEnumerable<string> headers)
    {
        // Blank headers never count. Names match Read and Hints case-insensitively, so 'Version'
        // still gets its hint. A repeated unread header gets one message per occurrence.
        var unread = headers
            .Where(h => !string.IsNullOrWhiteSpace(h)
                && !Read.Contains(h, StringComparer.OrdinalIgnoreCase))
            .Select(h => Hints.TryGetValue(h, out var hint)
                ? $"'{h}' {hint}"
                : $"'{h}' is not a column of this import")
            .ToList();
        // Any unread column rejects the whole manifest; null means every non-blank header is read.
        return unread.Count == 0
            ? null
            : "The manifest has column(s) the import does not read: " + string.Join("; ", unread)
              + ". Delete them and upload again - nothing was imported.";
    }
}
