using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Shared.Dtos.FlashLog;
using MELVARIO.Shared.Logging;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Local flash log: each entry is signed by the server, appended as one NDJSON line (sealed per
/// segment when encryption is on), held in a spool while signing fails, and uploaded from per-file
/// watermarks.
/// </summary>
public sealed class FlashLogService : IFlashLogService, IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<FlashLogService> _log;
    private readonly string _logPath;           // the active .ndjson
    private readonly string _statePath;
    private readonly string? _legacyDir;        // old root, kept for watermark keys, adoption and listing
    private readonly IDebugLogBundler? _debugBundler;
    private readonly ILogEncryptor _encryptor;
    private readonly FlashLogSpool _spool;
    private readonly int _maxRecordDays;
    private readonly int _keepFiles;
    /// <summary>
    /// One holder at a time: RecordAsync and uploads both take it, and the append, roll and drain
    /// helpers assume it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means the next encrypted append writes a fresh header line first; cleared whenever the
    /// active file is rolled or found missing.
    /// </summary>
    private ILogSegmentWriter? _segment;        // live append segment (encrypted mode)

    private const string ActiveFileName = "flash-log.ndjson";
    private const string RolledPattern = "flash-log-*.ndjson";
    private const int DefaultMaxRecordDays = 30;
    private const int DefaultKeepFiles = 100;

    public FlashLogService(IHttpClientFactory httpFactory, ILogger<FlashLogService> log,
        string? logDirectory = null, IDebugLogBundler? debugBundler = null,
        ILogEncryptor? encryptor = null, int? maxRecordDays = null, int? keepFiles = null,
        string? legacyDirectory = null, string? preMoveDirectory = null)
    {
        _httpFactory = httpFactory;
        _log = log;
        _debugBundler = debugBundler;
        // Without an injected encryptor a default one is used; when it isn't enabled the log is
        // written in cleartext, as logged below.
        _encryptor = encryptor ?? new LogEncryptor();
        _maxRecordDays = maxRecordDays ?? DefaultMaxRecordDays;
        _keepFiles = keepFiles ?? DefaultKeepFiles;

        var dir = logDirectory ?? LogLocations.FlashLogDirectory;
        Directory.CreateDirectory(dir);
        _logPath = Path.Combine(dir, ActiveFileName);
        _statePath = Path.Combine(dir, "flash-log-state.json");

        // With the default layout, the legacy root is listed and its watermarks adopted,
        // and the pre-move root's flash-log files are moved into this folder first.
        _legacyDir = legacyDirectory ?? (logDirectory == null ? LogLocations.LegacyRoot : null);
        // The move runs before adoption: re-keying only touches a state file that already exists,
        // and adoption only runs when none does.
        MoveIntoLogsFolder(preMoveDirectory ?? (logDirectory == null ? LogLocations.ModeRoot : null), dir);

        _spool = new FlashLogSpool(Path.Combine(dir, "flash-log-pending.dat"));
        AdoptLegacyWatermarks();

        if (!_encryptor.IsEnabled)
            _log.LogError("No local-log encryption key; flash log will be written in CLEARTEXT");
    }

    private string Dir => Path.GetDirectoryName(_logPath)!;

    /// <summary>Stable watermark key: the file's path relative to the log root it lives under.</summary>
    private string WatermarkKey(string path) => LogLocations.WatermarkKey(path, _legacyDir);

    // ---- Local append ----

    public async Task RecordAsync(FlashLogEntry entry, CancellationToken ct = default)
    {
        // These property names are the entry format. "ts" in round-trip "O" form is what
        // TimestampOf and TryReadEntryTimestamp parse back; a missing EntryId gets a new GUID so
        // every entry carries one.
        var data = JsonSerializer.Serialize(new
        {
            ts = entry.Timestamp.ToString("O"),
            opType = entry.Operation,
            licenceKey = entry.LicenceKey,
            binFileId = entry.BinFileId,
            progDeviceId = entry.ProgrammerDeviceId,
            entryId = entry.EntryId ?? Guid.NewGuid(),
            evt = entry.Event,
            outcome = entry.Outcome,
            reason = entry.Reason,
            voltage = entry.VoltageMillivolts
        });
        // The base64 of this UTF-8 JSON is both what the sign endpoint receives and what the spool
        // holds.
        var dataB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));

        // Awaited outside the try, so a cancelled wait never reaches Release.
        await _gate.WaitAsync(ct);
        try
        {
            // Drain the held-entries spool first so local entries keep their order
            // (an offline spell, or a restart, may have left some waiting).
            await DrainSpoolAsync(ct);

            // ECU detection events are marked so a large spool may drop them; every other entry is
            // kept.
            var droppable = IsDroppable(entry.Event);

            // While older entries are waiting for a signature, queue this one behind
            // them rather than appending ahead — the log must read in event order.
            if (_spool.HasEntries)
            {
                // Queued unsigned even if signing would work now: the drain above stopped at an
                // entry it couldn't sign, and this one must stay behind it.
                _spool.Append(dataB64, droppable);
                return;
            }

            // Signing is a network call made while holding the gate, so a slow server delays other
            // recording and uploads as well.
            var signed = await TrySignAsync(dataB64, ct);
            if (signed == null)
            {
                _spool.Append(dataB64, droppable);
                _log.LogInformation("Flash log entry held for signing (offline)");
                return;
            }

            // Each entry is a self-contained envelope (data + sig), so a partial or
            // corrupt line costs only that one entry. One line per append.
            await AppendEntryAsync(signed.Value.Data, signed.Value.Sig, entry.Timestamp, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Recovery upload: sends every log line from the start of each file, flagged
    /// as a recovery upload.
    /// </summary>
    public Task<UploadFlashLogResponse?> ResendAllAsync(CancellationToken ct = default) =>
        UploadInternalAsync(recovery: true, ct);

    public Task<UploadFlashLogResponse?> UploadAsync(CancellationToken ct = default) =>
        UploadInternalAsync(recovery: false, ct);

    private async Task<UploadFlashLogResponse?> UploadInternalAsync(bool recovery, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Entries held while offline must be sealed and appended first, or
            // they'd be missing from (or after) the payload computed below.
            await DrainSpoolAsync(ct);

            // Loaded after the drain, because appending drained entries can roll the file and save
            // new state.
            var state = FlashLogState.Load(_statePath);

            // Every log awaiting upload, oldest-first (legacy .uploaded.ndjson archives skipped).
            var pending = new List<(string Path, int From, int Total)>();
            foreach (var path in LogFilesOldestFirst())
            {
                var total = CountEntries(path);
                // A stored watermark above the current count is clamped: with 50 recorded and 30
                // present, from is 30 and the file sends nothing. Recovery ignores watermarks.
                var from = recovery ? 0 : Math.Min(state.UploadedFrom(WatermarkKey(path)), total);
                if (total > from) pending.Add((path, from, total));
            }

            if (pending.Count == 0) return null;

            // Build the payload: the unsent lines of every pending log file, oldest-first,
            // in one NDJSON part. Each file's lines carry their segment headers
            // (see PayloadLinesFrom), so the headers stay with their entries.
            var payload = new StringBuilder();
            foreach (var (path, from, _) in pending)
            {
                foreach (var line in PayloadLinesFrom(path, from))
                    payload.Append(line).Append('\n');
            }
            var bytes = Encoding.UTF8.GetBytes(payload.ToString());
            if (bytes.Length == 0) return null;

            using var form = new MultipartFormDataContent();
            using var jsonBytes = new ByteArrayContent(bytes);
            jsonBytes.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
            form.Add(jsonBytes, "logFile", $"flash-log-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.ndjson");

            // Paired debug bundle, if there's anything worth sending.
            var debugBundle = await BuildDebugBundleAsync(state, ct);
            if (debugBundle != null)
            {
                var debugBytes = new ByteArrayContent(debugBundle.Content);
                debugBytes.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                form.Add(debugBytes, "debugFile", debugBundle.FileName);
            }

            if (recovery) form.Add(new StringContent("true"), "recovery");

            var http = Http();
            // Relative path, resolved against the named client's base address.
            using var res = await http.PostAsync("api/v1/flash-log", form, ct);
            if (!res.IsSuccessStatusCode)
            {
                _log.LogWarning("Flash log upload failed: {Status}", res.StatusCode);
                // No watermark moves on failure, so the next upload sends the same lines again.
                return null;
            }

            // A body that isn't valid JSON throws here, before any watermark or state is saved.
            var result = await res.Content.ReadFromJsonAsync<UploadFlashLogResponse>(Json, ct);
            if (!string.IsNullOrEmpty(result?.DebugLogRejectedReason))
                _log.LogWarning("Debug bundle not stored by Talbetro: {Reason}",
                    result!.DebugLogRejectedReason);

            // The upload succeeded: every pending file is watermarked at its full entry count.
            foreach (var (path, _, total) in pending)
                state.UploadedLines[WatermarkKey(path)] = total;
            // The totals were counted under the gate, so nothing was appended between counting and
            // watermarking. LastUploadedAt is also the cutoff for the next debug bundle.
            state.LastUploadedAt = DateTimeOffset.UtcNow;
            state.Save(_statePath);

            // Rolled files beyond the file limit are pruned now that their entries
            // are watermarked.
            PruneOldLogFiles(state);

            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Non-destructive check for entries that could be uploaded now — pending log lines
    /// or held-for-signing spool entries. Lets callers skip an upload cycle when
    /// there is nothing to send. Never mutates the files; on any error it reports false.
    /// </summary>
    public bool HasPendingEntries()
    {
        try
        {
            // Read without the gate, so the answer can be out of date by the time an upload runs.
            if (_spool.HasEntries) return true;
            var state = FlashLogState.Load(_statePath);
            return LogFilesOldestFirst().Any(p => CountEntries(p) > state.UploadedFrom(WatermarkKey(p)));
        }
        catch
        {
            return false; // Can't tell — defer rather than assume pending.
        }
    }

    // ---- Envelope append ----

    /// <summary>
    /// Appends one entry to the live segment — sealed with the device data key in
    /// encrypted mode — rolling the file first if the record-day limit was hit.
    /// </summary>
    private async Task AppendEntryAsync(string data, string sig, DateTimeOffset timestamp, CancellationToken ct)
    {
        // In encrypted mode this whole data+sig JSON is what gets protected.
        var payload = JsonSerializer.Serialize(new { data, sig });
        // Rolled before writing, so an entry on a new record-day past the window lands in the
        // fresh file.
        RollIfDue(timestamp);

        var sb = new StringBuilder();
        if (_encryptor.IsEnabled)
        {
            if (_segment == null)
            {
                // The first entry of each segment is preceded by its header line; both go out in
                // the single append below.
                _segment = _encryptor.BeginSegment();
                sb.Append(_segment.HeaderLine).Append('\n');
            }
            sb.Append(_segment.Protect(payload)).Append('\n');
        }
        else
        {
            sb.Append(payload).Append('\n');
        }

        await File.AppendAllTextAsync(_logPath, sb.ToString(), ct);
    }

    // ---- Held-entries spool ----

    /// <summary>ECU lifecycle noise, dropped when the spool is already large.</summary>
    private static bool IsDroppable(string evt) =>
        evt is "ecu_detected" or "ecu_detection_failed";

    /// <summary>
    /// Signs and appends any spool entries, in order, stopping at the first sign
    /// failure (still offline) so ordering is preserved. Call under the gate.
    /// </summary>
    private async Task DrainSpoolAsync(CancellationToken ct)
    {
        // An empty spool costs no network call.
        var waiting = _spool.ReadAll();
        if (waiting.Count == 0) return;

        var stillWaiting = new List<SpooledEntry>();
        var appended = 0;
        try
        {
            foreach (var entry in waiting)
            {
                // Once one can't be signed, everything behind it stays put — that's
                // what keeps the log in event order.
                if (stillWaiting.Count > 0) { stillWaiting.Add(entry); continue; }

                var signed = await TrySignAsync(entry.DataBase64, ct);
                // The first entry that can't be signed stops all signing; everything after it
                // stays queued as it was.
                if (signed == null) { stillWaiting.Add(entry); continue; }

                // Timestamp for the roll check comes off the entry itself.
                var ts = TimestampOf(entry.DataBase64) ?? DateTimeOffset.UtcNow;
                // Appended in spool order, each rolling the file by its own recorded day, with now
                // as the fallback.
                await AppendEntryAsync(signed.Value.Data, signed.Value.Sig, ts, ct);
                appended++;
            }
        }
        finally
        {
            // Only the entries not yet in the log stay, even when an append throws, or the next
            // drain appends them again.
            _spool.Replace(waiting.Skip(appended));
        }

        var sealed_ = waiting.Count - stillWaiting.Count;
        if (sealed_ > 0)
            _log.LogInformation("Sealed {Count} held flash log entry(ies) into the local log", sealed_);
    }

    /// <summary>
    /// Archives of the old layout that were already uploaded; never listed for upload.
    /// </summary>
    private static bool IsLegacyUploadedArchive(string path) =>
        Path.GetFileName(path).EndsWith(".uploaded.ndjson", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every log file oldest-first: the legacy root's rolled files and active file,
    /// then this folder's rolled files and active file. "Oldest" is the
    /// rolled file-name order; a rolled file sorts before its own active file.
    /// </summary>
    private IEnumerable<string> LogFilesOldestFirst()
    {
        var files = new List<string>();
        if (_legacyDir != null)
        {
            // Legacy files come first because they hold entries older than this folder's.
            files.AddRange(RolledIn(_legacyDir!));
            var legacyActive = Path.Combine(_legacyDir!, ActiveFileName);
            if (File.Exists(legacyActive)) files.Add(legacyActive);
        }
        files.AddRange(RolledIn(Dir));
        if (File.Exists(_logPath)) files.Add(_logPath);
        return files;
    }

    private IEnumerable<string> RolledIn(string directory)
    {
        try
        {
            // Ordinal order of the range stamps sorts rolled files by day, and a -2 suffix sorts
            // after its base name.
            return Directory.GetFiles(directory, RolledPattern)
                .Where(f => !Path.GetFileName(f).Equals(ActiveFileName, StringComparison.OrdinalIgnoreCase))
                .Where(f => !IsLegacyUploadedArchive(f))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not enumerate rolled flash logs in {Dir}", directory);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Moves the flash-log files of <paramref name="from"/> into <paramref name="to"/>
    /// and re-keys their upload watermarks, so files already uploaded stay known-uploaded.
    /// A file whose name already exists in <paramref name="to"/> is left where it is.
    /// </summary>
    private void MoveIntoLogsFolder(string? from, string to)
    {
        if (from == null) return; // overridden layout; nothing to move.

        // Same folder under another spelling or case: nothing to move.
        if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to),
                StringComparison.OrdinalIgnoreCase)) return;
        if (!Directory.Exists(from)) return;

        try
        {
            var names = Directory.GetFiles(from, "flash-log*")
                .Select(Path.GetFileName)
                .Where(n => n != null)
                .Select(n => n!)
                .ToList();
            if (names.Count == 0) return;

            var rekey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var moved = 0;
            foreach (var name in names)
            {
                var source = Path.Combine(from, name);
                var target = Path.Combine(to, name);
                // A name clash leaves the source in place, with its watermark under the old key.
                if (File.Exists(target))
                {
                    _log.LogWarning("Not moving {Name} into the logs folder: a file of that name is already there", name);
                    continue;
                }
                try
                {
                    File.Move(source, target);
                    // Recorded only after a successful move, so only moved files are re-keyed.
                    rekey[WatermarkKey(source)] = WatermarkKey(target);
                    moved++;
                }
                catch (Exception ex) { _log.LogWarning(ex, "Could not move {Name} into the logs folder", name); }
            }

            if (moved == 0) return;
            RekeyWatermarks(rekey);
            _log.LogInformation("Moved {Count} flash-log file(s) into {Dir}", moved, to);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not move the flash log into the logs folder");
        }
    }

    /// <summary>Re-keys persisted watermarks (old key → new key) and saves the state.</summary>
    private void RekeyWatermarks(IReadOnlyDictionary<string, string> rekey)
    {
        // No state file yet means no watermarks to carry over.
        if (rekey.Count == 0 || !File.Exists(_statePath)) return;
        try
        {
            var state = FlashLogState.Load(_statePath);
            if (state.UploadedLines.Count == 0) return;
            var rekeyed = new Dictionary<string, int>(state.UploadedLines.Count);
            var changed = 0;
            foreach (var (path, lines) in state.UploadedLines)
            {
                // Keys missing from the map, or mapping to themselves, are copied unchanged.
                if (rekey.TryGetValue(path, out var newPath) &&
                    !string.Equals(path, newPath, StringComparison.Ordinal))
                {
                    rekeyed[newPath] = lines;
                    changed++;
                }
                else
                {
                    rekeyed[path] = lines;
                }
            }
            if (changed == 0) return;
            state.UploadedLines = rekeyed;
            state.Save(_statePath);
            _log.LogInformation("Re-keyed {Count} upload watermark(s) for the moved flash log", changed);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not re-key upload watermarks after moving the flash log");
        }
    }

    /// <summary>
    /// Adopts the legacy store's upload watermarks on first run: if this folder's
    /// state file doesn't exist yet but the legacy one does, its per-file counts and
    /// last-upload time are copied, so already-uploaded files aren't re-sent.
    /// </summary>
    private void AdoptLegacyWatermarks()
    {
        // Only on first run in this folder: an existing state file is never overwritten.
        if (_legacyDir == null || File.Exists(_statePath)) return;
        try
        {
            var legacy = Path.Combine(_legacyDir, "flash-log-state.json");
            if (!File.Exists(legacy)) return;
            var state = FlashLogState.Load(legacy);
            // An empty legacy state isn't copied; the new state file is then first written by a
            // roll or an upload.
            if (state.UploadedLines.Count == 0 && state.LastUploadedAt == null) return;
            var adopted = new FlashLogState
            {
                UploadedLines = new Dictionary<string, int>(state.UploadedLines),
                LastUploadedAt = state.LastUploadedAt
            };
            adopted.Save(_statePath);
            _log.LogInformation("Adopted {Count} pre-split upload watermark(s) from {Dir}",
                adopted.UploadedLines.Count, _legacyDir);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not adopt pre-split upload watermarks");
        }
    }

    /// <summary>Non-empty, non-blank lines of a log file. A missing or unreadable file yields none.</summary>
    private static IEnumerable<string> RawLines(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch { yield break; }

        foreach (var raw in lines)
        {
            // CountEntries and PayloadLinesFrom both read through here, so watermark indexes count
            // exactly the lines the payload walks; blank lines count for neither.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            yield return raw;
        }
    }

    /// <summary>The log's ENTRY lines, in order — segment headers excluded, since Talbetro's
    /// count covered entries only.</summary>
    private static IEnumerable<string> EntryLines(string path) =>
        RawLines(path).Where(l => !LogEnvelopeFormat.LooksLikeHeader(l));

    /// <summary>Total ENTRY lines in a log file (segment header lines are not entries).</summary>
    private static int CountEntries(string path) => EntryLines(path).Count();

    /// <summary>The unsent lines of a log file — every entry from entry index
    /// <paramref name="skipEntries"/> on — each segment prefixed with its header (once,
    /// only before entries actually emitted, so a fully-sent file yields nothing and
    /// a partially-sent one never leaves entries without their header).</summary>
    private static IEnumerable<string> PayloadLinesFrom(string path, int skipEntries)
    {
        string? currentHeader = null;
        var headerEmitted = false;
        var entryIndex = 0;
        // Example: lines H1 e0 e1 H2 e2 e3 with skipEntries 3 yield H2 e3; with skipEntries 1 they
        // yield H1 e1 H2 e2 e3. A header is emitted only when an entry after it is.
        foreach (var line in RawLines(path))
        {
            if (LogEnvelopeFormat.LooksLikeHeader(line))
            {
                currentHeader = line;
                headerEmitted = false;
                continue;
            }

            var entryThis = entryIndex++;
            if (entryThis < skipEntries) continue;
            if (currentHeader != null && !headerEmitted)
            {
                yield return currentHeader;
                headerEmitted = true;
            }
            yield return line;
        }
    }

    // ---- Roll / naming / timestamps ----

    /// <summary>
    /// Rolls the active file to a new named file if the entry's record-day (UTC) falls
    /// outside the configured consecutive-day window. Once records span
    /// <c>maxRecordDays</c> record-days, the next entry on a new day moves the
    /// whole file aside; the roll is arithmetic, no per-line scan.
    /// </summary>
    private void RollIfDue(DateTimeOffset entryTimestamp)
    {
        try
        {
            var state = FlashLogState.Load(_statePath);
            // Record-days are UTC, so the day boundary doesn't shift with the machine's time zone.
            var entryDay = entryTimestamp.ToUniversalTime().ToString("yyyy-MM-dd");

            if (!File.Exists(_logPath))
            {
                // No active file (first run, or after a roll) — start a new window.
                _segment?.Dispose();
                // A missing file may follow a roll or a deletion; either way the old segment's key
                // isn't reused.
                _segment = null; // next append starts a new segment.
                state.ActiveRecordDays = 1;
                state.ActiveFirstRecordDate = entryDay;
                state.ActiveLastRecordDate = entryDay;
                state.Save(_statePath);
                return;
            }

            // Same day: state is left unsaved.
            if (state.ActiveLastRecordDate == entryDay)
                return; // Same record-day, still inside the window.

            // Only days that had entries count, not calendar span. With maxRecordDays 30, entries
            // on 30 distinct days share one file, and the first entry on a 31st day rolls it.
            if (state.ActiveRecordDays >= _maxRecordDays)
            {
                // More consecutive record-days than allowed → roll. The roll file is named
                // after the record-day range it holds, and the active file's watermark
                // carries over to it.
                var rolled = UniqueRolledPath(state, entryTimestamp);
                // UniqueRolledPath has already picked a free name, so overwrite stays false.
                File.Move(_logPath, rolled, overwrite: false);
                _segment?.Dispose();
                _segment = null; // new file → new data key → fresh segment.

                // The active file's watermark moves to the rolled name; a zero count is dropped.
                if (state.UploadedLines.Remove(WatermarkKey(_logPath), out var n) && n > 0)
                    state.UploadedLines[WatermarkKey(rolled)] = n;

                _log.LogInformation("Flash log rolled after {Days} days of records to {File}",
                    state.ActiveRecordDays, Path.GetFileName(rolled));

                state.ActiveRecordDays = 1;
                state.ActiveFirstRecordDate = entryDay;
            }
            else
            {
                // Staying in one file across another new record-day — just count it.
                state.ActiveRecordDays++;
                // Fills the start of the range if the state had lost it.
                state.ActiveFirstRecordDate ??= entryDay;
            }

            state.ActiveLastRecordDate = entryDay;
            state.Save(_statePath);
        }
        catch (Exception ex)
        {
            // Any failure leaves the entry to be appended to the current file, with the window
            // state as last saved.
            _log.LogWarning(ex, "Flash log roll failed; continuing to append to the current file");
        }
    }

    /// <summary>A rolled file path that doesn't already exist (avoids clobbering a rolled file).</summary>
    private string UniqueRolledPath(FlashLogState state, DateTimeOffset at)
    {
        // Range from state, else from the file's own entries, else the roll time.
        var stamp = RangeStamp(state) ?? RangeStampFromFile(_logPath) ?? at.UtcDateTime.ToString("yyyyMMdd-HHmmss");
        var candidate = Path.Combine(Dir, "flash-log-" + stamp + ".ndjson");
        var i = 2;
        // Clashes get -2, -3 and so on after the stamp.
        while (File.Exists(candidate))
            candidate = Path.Combine(Dir, $"flash-log-{stamp}-{i++}.ndjson");
        return candidate;
    }

    /// <summary>
    /// The active file's record-day range from the state, as a file-name stamp, e.g.
    /// "20260521_20260525"; null when either end is unknown.
    /// </summary>
    private static string? RangeStamp(FlashLogState state)
    {
        var first = state.ActiveFirstRecordDate?.Replace("-", "");
        var last = state.ActiveLastRecordDate?.Replace("-", "");
        if (!string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(last))
            return first + "_" + last;
        return null;
    }

    /// <summary>
    /// The file's record-day range as a file-name stamp, read from the file's own
    /// first and last readable entries; null when no entry has a readable timestamp.
    /// </summary>
    private static string? RangeStampFromFile(string path)
    {
        string? first = null, last = null;
        foreach (var line in EntryLines(path)) // segment headers carry no record day
        {
            var day = TryReadEntryUtcDay(line);
            if (day == null) continue;
            first ??= day;
            last = day;
        }
        // One readable entry gives a range whose two ends are the same day.
        return first != null ? first + "_" + last : null;
    }

    /// <summary>A line's record-day (UTC yyyyMMdd), or null when its timestamp can't be read.</summary>
    private static string? TryReadEntryUtcDay(string line)
    {
        var ts = TryReadEntryTimestamp(line);
        return ts?.ToUniversalTime().ToString("yyyyMMdd");
    }

    /// <summary>
    /// A line's plaintext record timestamp, read from the base64 "data" of its envelope;
    /// null when it can't be determined.
    /// </summary>
    private static DateTimeOffset? TryReadEntryTimestamp(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A line with no data property is itself taken as the base64 payload.
            var data = root.TryGetProperty("data", out var dataEl) ? dataEl.GetString() : line;
            if (string.IsNullOrEmpty(data)) return null;
            using var inner = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
            var innerRoot = inner.RootElement;
            if (innerRoot.TryGetProperty("ts", out var ts) && DateTimeOffset.TryParse(ts.GetString(), out var parsed))
                return parsed;
            return null;
        }
        catch { return null; }
    }

    /// <summary>A base64 entry's plaintext timestamp, or null.</summary>
    private static DateTimeOffset? TimestampOf(string dataB64)
    {
        try
        {
            using var inner = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(dataB64)));
            var root = inner.RootElement;
            if (root.TryGetProperty("ts", out var ts) && DateTimeOffset.TryParse(ts.GetString(), out var parsed))
                return parsed;
            return null;
        }
        catch { return null; }
    }

    // ---- Debug bundle ----

    private async Task<DebugLogBundle?> BuildDebugBundleAsync(FlashLogState state, CancellationToken ct)
    {
        if (_debugBundler == null) return null;

        // Newer than the last upload; the very first upload takes everything.
        var newerThan = state.LastUploadedAt ?? DateTimeOffset.MinValue;
        try
        {
            // Only what is newer than the previous upload is bundled; MinValue on the first
            // upload.
            var bundle = await _debugBundler.CreateAsync(newerThan, ct);
            if (bundle == null)
                _log.LogInformation("Flash log sent without a debug bundle");
            return bundle;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Debug bundling threw; sending the flash log without one");
            return null;
        }
    }

    // ---- Pruning ----

    /// <summary>
    /// Deletes the oldest rolled log files in this folder (rolled <c>*.ndjson</c> and
    /// archived <c>*.uploaded.ndjson</c> alike) beyond the configured file limit, and
    /// drops their watermarks so the state file doesn't grow without bound. The active
    /// file (<c>flash-log.ndjson</c>) is always kept and counts as one of the
    /// <c>keepFiles</c>. Called only after an upload has watermarked every pending file.
    /// </summary>
    private void PruneOldLogFiles(FlashLogState state)
    {
        // With keepFiles 100 the newest 99 rolled or archived files stay, plus the active file;
        // keepFiles of 0 or 1 keeps only the active one.
        try
        {
            // Newest-first by name; everything after the newest (keepFiles - 1) goes.
            var old = Directory.GetFiles(Dir, RolledPattern)
                .Concat(Directory.GetFiles(Dir, "flash-log-*.uploaded.ndjson"))
                .Where(f => !Path.GetFileName(f).Equals(ActiveFileName, StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .OrderByDescending(f => f, StringComparer.Ordinal)
                .ToList()
                .Skip(System.Math.Max(0, _keepFiles - 1))
                .ToList();
            if (old.Count == 0) return;

            foreach (var path in old)
            {
                try
                {
                    File.Delete(path);
                    // A watermark is dropped only along with its file, so a file that couldn't be
                    // deleted keeps its count.
                    state.UploadedLines.Remove(WatermarkKey(path));
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Old flash log {File} not pruned", path);
                }
            }
            // Saved even when some deletions failed.
            state.Save(_statePath);
            _log.LogInformation("Pruned {Count} flash log file(s) beyond the {Keep}-file limit", old.Count, _keepFiles);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Flash-log pruning failed");
        }
    }

    // ---- Plumbing ----

    private HttpClient Http() => _httpFactory.CreateClient("melvario-api");

    /// <summary>
    /// Signs an entry envelope; null when offline or on any failure, so the caller
    /// can hold the entry in the spool and try again later.
    /// </summary>
    private async Task<(string Data, string Sig)?> TrySignAsync(string dataB64, CancellationToken ct)
    {
        try
        {
            using var res = await Http().PostAsJsonAsync("api/v1/flash-log/sign",
                new SignFlashLogEntryRequest(dataB64), ct);
            // Any failed status reads as offline, and the entry is held.
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<SignFlashLogEntryResponse>(Json, ct);
            // A reply without both a signature and signed data counts as a failed sign.
            if (body == null || string.IsNullOrEmpty(body.Signature) || string.IsNullOrEmpty(body.SignedDataBase64))
                return null;
            return (body.SignedDataBase64, body.Signature);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Flash log entry signing failed; entry held for the next attempt");
            return null;
        }
    }

    public void Dispose()
    {
        _segment?.Dispose();
        _gate.Dispose();
    }
}
