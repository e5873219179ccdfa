using System.Collections.Generic;
using System.Linq;

namespace MELVARIO.Shared.Import;

/// <summary>
/// The single truth for which columns each ECU model import actually reads, and for
/// identifying one import's columns when another is uploaded: a heading that belongs
/// to the other import is named with the template it belongs in.
/// </summary>
public static class EcuModelImportColumns
{
    /// <summary>
    /// Template numbers, so a member of the team can see which file a column
    /// should be in from an error message rather than from this file.
    /// </summary>
    public const string IdentityTemplateNumber = "04";
    /// <summary>
    /// ToConfig and ToIdentity interpolate these at compile time. ToConfig reads "belongs in the
    /// ECU Model Programmer Config import (template 05)".
    /// </summary>
    public const string ProgrammerConfigTemplateNumber = "05";

    private const string ToConfig =
        $"belongs in the ECU Model Programmer Config import (template {ProgrammerConfigTemplateNumber})";

    private const string ToIdentity =
        $"belongs in the ECU Models import (template {IdentityTemplateNumber})";

    /// <summary>
    /// Columns of <paramref name="headers"/> the identity import does not read.
    /// </summary>
    public static string? UnreadIdentityColumns(IEnumerable<string> headers) =>
        Unread(headers, Identity, IdentityHints);

    /// <summary>
    /// Columns of <paramref name="headers"/> the programmer-config import does
    /// not read.
    /// </summary>
    public static string? UnreadProgrammerConfigColumns(IEnumerable<string> headers) =>
        Unread(headers, ProgrammerConfig, ConfigHints);

    /// <summary>
    /// <paramref name="headers"/> the import does not read, named, or null when
    /// every heading is read. A heading with a known home is said where it
    /// belongs; one with none is only called unread.
    /// </summary>
    private static string? Unread(
        IEnumerable<string> headers,
        IReadOnlyList<string> read,
        Dictionary<string, string> hints)
    {
        // Blank headings are skipped. Matching against the read list and the hints is
        // case-insensitive, but the heading is echoed as carried. A heading carried twice is
        // reported twice.
        var unread = headers
            .Where(h => !string.IsNullOrWhiteSpace(h) && !read.Contains(h, System.StringComparer.OrdinalIgnoreCase))
            .Select(h => hints.TryGetValue(h, out var home) ? $"'{h}' {home}" : $"'{h}' is not a column of this import")
            .ToList();

        // Example: headings model_number, harness and foo give "This file has column(s) the import
        // does not read: 'harness' belongs in … (template 05); 'foo' is not a column of this
        // import. Delete them and upload again — nothing was imported."
        return unread.Count == 0
            ? null
            : "This file has column(s) the import does not read: " +
              string.Join("; ", unread) +
              ". Delete them and upload again — nothing was imported.";
    }

    /// <summary>
    /// Every column the ECU MODELS import reads.
    /// </summary>
    public static readonly IReadOnlyList<string> Identity =
    [
        "model_number",
        "bin_ecu_model_number",
        "engine",
        "bin_size_bytes",
        "yamaha_serial",
        "scc_no",
        "discernment",
        "description"
    ];

    /// <summary>
    /// Every column the ECU MODEL PROGRAMMER CONFIG import reads.
    /// </summary>
    public static readonly IReadOnlyList<string> ProgrammerConfig =
    [
        "model_number",
        "melvario_base_id",
        "harness",
        "checksum",
        "model_num_text_address",
        "serial_number_address"
    ];

    /// <summary>
    /// A key that Identity reads is filtered out before lookup, so its hint would never show.
    /// model_number is read by both imports and needs no hint.
    /// </summary>
    private static readonly Dictionary<string, string> IdentityHints =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["protocol_id"] = "is not imported: the protocol is chosen from bin_size_bytes",
            ["harness"] = ToConfig,
            ["checksum"] = ToConfig,
            ["checksum_type"] = $"{ToConfig} as 'checksum'",
            ["melvario_base_id"] = ToConfig,
            ["model_num_text_address"] = ToConfig,
            ["model_number_text_address"] = $"{ToConfig} as 'model_num_text_address'",
            ["serial_number_address"] = ToConfig,
            ["model_number_text"] = "is not imported: it repeats bin_ecu_model_number"
        };

    /// <summary>
    /// checksum_type and model_number_text_address get spelling hints here. In IdentityHints the
    /// same keys point to this import under the right name.
    /// </summary>
    private static readonly Dictionary<string, string> ConfigHints =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["bin_ecu_model_number"] = ToIdentity,
            ["engine"] = ToIdentity,
            ["bin_size_bytes"] = ToIdentity,
            ["yamaha_serial"] = ToIdentity,
            ["scc_no"] = ToIdentity,
            ["discernment"] = ToIdentity,
            ["description"] = ToIdentity,
            ["protocol_id"] = "is not imported: the protocol is chosen from bin_size_bytes",
            ["checksum_type"] = "is spelled 'checksum' in this import",
            ["model_number_text_address"] = "is spelled 'model_num_text_address' in this import",
            ["model_number_text"] = "is not imported: it repeats bin_ecu_model_number"
        };
}
