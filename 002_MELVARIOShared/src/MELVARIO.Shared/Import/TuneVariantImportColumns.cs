using System.Collections.Generic;
using System.Linq;

namespace MELVARIO.Shared.Import;

/// <summary>
/// The columns the tuned-map-variants import reads from its csv, kept in one
/// place so every page that parses the file agrees about what one file is.
/// A file carrying a column the import does not read is declined whole rather
/// than imported part-way.
/// </summary>
public static class TuneVariantImportColumns
{
    /// <summary>
    /// Accepted in place of <c>comments</c>.
    /// </summary>
    public const string CommentsAlias = "description";

    /// <summary>
    /// Every column the import reads.
    /// </summary>
    public static readonly IReadOnlyList<string> Template =
    [
        "ecu_model",
        "licence_group",
        "display_name",
        "variant_type",
        "hp_rating",
        "fuel_grade",
        "rpm_limit",
        "comments"
    ];

    /// <summary>
    /// The columns a file must carry. The remaining template columns are
    /// optional.
    /// </summary>
    public static readonly IReadOnlyList<string> Required =
    [
        "ecu_model",
        "licence_group",
        "display_name",
        "variant_type"
    ];

    /// <summary>
    /// Only the singular "comment" gets a spelling hint. Any other near-miss is reported as not a
    /// column.
    /// </summary>
    private static readonly Dictionary<string, string> Hints =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["is_supercharged"] =
                $"is replaced by variant_type: {TuneVariantTypes.Listed}",
            ["is_stock"] =
                $"is replaced by variant_type: {TuneVariantTypes.Listed}",
            ["comment"] = "is spelled 'comments'"
        };

    /// <summary>
    /// Columns of <paramref name="headers"/> the import does not read, or null
    /// when every heading is read. Headers are compared case-insensitively;
    /// blank headings are ignored.
    /// </summary>
    /// <param name="headers">The file's headers, exactly as carried.</param>
    public static string? Unread(IEnumerable<string> headers)
    {
        // Blank headings are dropped before both the unread check and the duplicate check.
        var carried = headers.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();

        // "description" is accepted as CommentsAlias and never reported on its own.
        var unread = carried
            .Where(h => !Template.Contains(h, System.StringComparer.OrdinalIgnoreCase))
            .Where(h => !h.Equals(CommentsAlias, System.StringComparison.OrdinalIgnoreCase))
            .Select(h => Hints.TryGetValue(h, out var hint)
                ? $"'{h}' {hint}"
                : $"'{h}' is not a column of this import")
            .ToList();

        // Carrying both comments and description is flagged even when every other heading is read.
        // A single heading carried twice is not flagged.
        if (carried.Contains("comments", System.StringComparer.OrdinalIgnoreCase) &&
            carried.Contains(CommentsAlias, System.StringComparer.OrdinalIgnoreCase))
            unread.Add("'comments' and 'description' are the same field - keep one");

        // Null only when nothing above was flagged.
        return unread.Count == 0
            ? null
            : "This file has column(s) the import does not read: " +
              string.Join("; ", unread) +
              ". Fix them and upload again - nothing was imported.";
    }
}
