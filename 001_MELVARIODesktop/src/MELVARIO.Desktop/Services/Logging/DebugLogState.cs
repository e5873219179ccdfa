using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Persisted record-day span of the active log file: the number of record days, the date the
/// current file was started and the date it last received a record. A rolled file's name carries
/// both dates.
/// </summary>
internal sealed class DebugLogState
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    [JsonPropertyName("activeRecordDays")]
    public int ActiveRecordDays { get; set; }

    [JsonPropertyName("activeFirstRecordDate")]
    public string? ActiveFirstRecordDate { get; set; }

    [JsonPropertyName("activeLastRecordDate")]
    public string? ActiveLastRecordDate { get; set; }

    public static DebugLogState Load(string path)
    {
        try
        {
            // A missing file, unreadable JSON or a literal null all yield a fresh state: zero days
            // and no dates.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<DebugLogState>(File.ReadAllText(path)) ?? new DebugLogState()
                : new DebugLogState();
        }
        catch
        {
            return new DebugLogState();
        }
    }

    public void Save(string path)
    {
        // Save failures are swallowed, so a later Load may return an older state than the one in
        // memory.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Options)); }
        catch { }
    }
}
