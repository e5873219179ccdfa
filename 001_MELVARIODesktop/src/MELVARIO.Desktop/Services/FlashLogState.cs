using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Persists how many decoded lines of each log file have been uploaded, when the last upload
/// completed, and the span of the active log's records.
/// </summary>
internal sealed class FlashLogState
{
    /// <summary>
    /// file name -> DECODED lines already uploaded.
    /// </summary>
    [JsonPropertyName("uploadedLines")]
    public Dictionary<string, int> UploadedLines { get; set; } = new();

    /// <summary>When the last upload completed.</summary>
    [JsonPropertyName("lastUploadedAt")]
    public DateTimeOffset? LastUploadedAt { get; set; }

    /// <summary>
    /// Days the ACTIVE log's records span.
    /// </summary>
    [JsonPropertyName("activeRecordDays")]
    public int ActiveRecordDays { get; set; }

    /// <summary>The oldest record date counted in <see cref="ActiveRecordDays"/>.</summary>
    [JsonPropertyName("activeFirstRecordDate")]
    public string? ActiveFirstRecordDate { get; set; }

    /// <summary>The newest record date counted in <see cref="ActiveRecordDays"/>.</summary>
    [JsonPropertyName("activeLastRecordDate")]
    public string? ActiveLastRecordDate { get; set; }

    /// <summary>
    /// A file with no entry counts as 0 uploaded lines, so it is read from its first line.
    /// </summary>
    public int UploadedFrom(string fileName)
        => UploadedLines.TryGetValue(fileName, out var line) ? line : 0;

    public static FlashLogState Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            // A JSON "null" deserializes to null and gets a fresh state as well.
            return JsonSerializer.Deserialize<FlashLogState>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }

    public void Save(string path)
    {
        // Save failures are swallowed, so the next Load may return older counts.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Options)); }
        catch { }
    }

    // Cached: building JsonSerializerOptions on every save is costly.
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
