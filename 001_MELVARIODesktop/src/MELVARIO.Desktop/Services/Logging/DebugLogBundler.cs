using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Zips the on-disk debug logs that cover a flash operation's time window into one in-memory
/// archive. Files from the legacy log directory go under a <c>pre-split/</c> folder in the
/// archive. On any failure it logs and returns null, so the flash-log submission goes on
/// without the bundle.
/// </summary>
public sealed class DebugLogBundler : IDebugLogBundler
{
    /// <summary>Default cap on the total size of the log files put into the bundle.</summary>
    private const long DefaultInputBudgetBytes = 64L * 1024 * 1024;

    private readonly ILogger<DebugLogBundler> _log;
    private readonly string _logDirectory;
    private readonly string? _legacyDirectory;
    private readonly long _inputBudgetBytes;

    public DebugLogBundler(
        ILogger<DebugLogBundler> log,
        string? logDirectory = null,
        long inputBudgetBytes = DefaultInputBudgetBytes,
        string? legacyDirectory = null)
    {
        _log = log;
        _logDirectory = logDirectory ?? FileLoggerProvider.DefaultLogDirectory;
        _inputBudgetBytes = inputBudgetBytes;
        // A legacy directory is scanned by default only when no log directory was passed; a caller
        // that supplies its own log directory gets no legacy scan unless it also passes one.
        _legacyDirectory = legacyDirectory ?? (logDirectory is null ? LogLocations.LegacyDebugLogDirectory : null);
    }

    public async System.Threading.Tasks.Task<DebugLogBundle?> CreateAsync(DateTimeOffset since, System.Threading.CancellationToken ct = default)
    {
        try
        {
            var directories = new List<DirectoryInfo> { new(_logDirectory) };
            // The legacy folder is skipped when it names the log folder itself (case-insensitive),
            // so the same files are not listed twice.
            if (_legacyDirectory is not null && !string.Equals(_legacyDirectory, _logDirectory, StringComparison.OrdinalIgnoreCase))
            {
                directories.Add(new DirectoryInfo(_legacyDirectory));
            }
            // Missing folders are dropped here; when neither exists there is nothing to bundle,
            // and the result is null rather than an empty archive.
            directories.RemoveAll(d => !d.Exists);
            if (directories.Count == 0)
            {
                return null;
            }

            // Candidates: the active file plus every rolled/legacy file whose record window covers the
            // flash operation. Ordered newest-first.
            var candidates = directories
                .SelectMany(d =>
                    d.GetFiles("melvario-debug-*.log")                 // rolled (one or more record days)
                        .Concat(d.GetFiles("melvario-desktop-*.log"))  // legacy size roll
                        .Concat(d.GetFiles("melvario-debug.log")))     // the still-open active file
                .DistinctBy(f => f.FullName)
                .Where(f => f.Length > 0 && CoversWindow(f, since))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            if (candidates.Count == 0)
            {
                _log.LogInformation("No debug logs cover the pending flash-log window (since {Since:O})", since);
                return null;
            }

            // Size budget: keep the newest candidates whose file sizes fit; if even the newest file
            // exceeds the cap, it is included regardless.
            var included = new List<FileInfo>();
            long running = 0;
            foreach (var file in candidates)
            {
                // This is break, not continue. Once one file does not fit, older and smaller files
                // are not picked up past the gap, so the bundle is always an unbroken newest-first
                // run.
                if (running + file.Length > _inputBudgetBytes)
                {
                    break;
                }
                included.Add(file);
                running += file.Length;
            }
            // This is reached only when the newest candidate alone is larger than the budget.
            if (included.Count == 0)
            {
                included.Add(candidates[0]);
            }
            if (included.Count < candidates.Count)
            {
                _log.LogWarning("Debug bundle is size-capped: {Included} of {Total} log file(s) included ({Bytes:N0} bytes budget)",
                    included.Count, candidates.Count, _inputBudgetBytes);
            }

            using var buffer = new MemoryStream();
            // leaveOpen keeps the buffer usable after the archive is disposed. The archive must be
            // disposed, ending this block, before ToArray, or the zip lacks its central directory.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Entries are written oldest first, so the archive reads in time order.
                foreach (var file in included.OrderBy(f => f.LastWriteTimeUtc))
                {
                    ct.ThrowIfCancellationRequested();
                    // Keep the file name as-is; files from the legacy directory go into a sub-folder.
                    var entryName = IsOwnDirectory(file) ? file.Name : "pre-split/" + file.Name;
                    var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
                    entry.LastWriteTime = file.LastWriteTime;
                    await using var entryStream = entry.Open();
                    // FileShare.ReadWrite: the live logger may still be appending to the active file.
                    await using var source = new FileStream(
                        file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
                    await source.CopyToAsync(entryStream, ct);
                }
            }

            // The archive name is stamped in UTC, matching the UTC times inside the logs.
            var fileName = $"debug-logs-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip";
            _log.LogInformation("Debug bundle built: {Files} log file(s), {Bytes:N0} bytes", included.Count, buffer.Length);
            return new DebugLogBundle(buffer.ToArray(), fileName, included.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller instead of being turned into a null bundle.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not build the debug-log bundle; flash log sent without it");
            return null;
        }
    }

    /// <summary>True when <paramref name="f"/> sits in the logger's own directory.</summary>
    private bool IsOwnDirectory(FileInfo f)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(f.DirectoryName ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(_logDirectory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If the paths cannot be resolved, the file is treated as the logger's own and goes to
            // the archive root rather than under pre-split/.
            return true;
        }
    }

    /// <summary>
    /// Whether a log file can contain records from <paramref name="since"/> on. A rolled file's
    /// name carries its last record day, which must not be earlier than <paramref name="since"/>'s
    /// UTC day. Anything without such a stamp (legacy size rolls, the still-open active file) uses
    /// the write-time test.
    /// </summary>
    private static bool CoversWindow(FileInfo file, DateTimeOffset since)
    {
        var lastDay = TryReadLastDayFromName(file.Name);
        // The stamp test is done at day granularity. A file whose last record day equals since's
        // UTC day is kept, even if since falls late in that day.
        return lastDay.HasValue
            ? lastDay.Value >= DateOnly.FromDateTime(since.UtcDateTime)
            : file.LastWriteTimeUtc >= since.UtcDateTime;
    }

    /// <summary>
    /// The last record day stamped into a debug-log file name, or null. A rolled file is named
    /// <c>melvario-debug-&lt;first&gt;_&lt;last&gt;[-n].log</c> in UTC <c>yyyyMMdd</c> - see
    /// <see cref="FileLoggerProvider"/>.
    /// </summary>
    private static DateOnly? TryReadLastDayFromName(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (!stem.StartsWith("melvario-debug-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The part after '_' may carry a -n suffix, which is stripped before parsing. A name built
        // from the time-stamp fallback (yyyyMMdd-HHmmss) has no '_', so it yields null and falls
        // back to the write-time test.
        var pieces = stem["melvario-debug-".Length..].Split('_');
        return pieces.Length >= 2
            && DateOnly.TryParseExact(pieces[1].Split('-')[0], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
                ? day
                : null;
    }
}
