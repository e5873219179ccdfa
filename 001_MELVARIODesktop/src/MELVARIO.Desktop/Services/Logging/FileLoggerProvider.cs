using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// A plain file logger distinct from the built-in debug console - a named file that can be backed
/// up and sent on (for example appended to a flash log). Messages render as
/// <c>yyyy-MM-dd HH:mm:ss LEVL message</c> in UTC; a traced exception follows on its own lines
/// rather than being folded into the message line. Each logger is filtered by its full category
/// name through the <see cref="DebugLogPolicy"/>.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    public const string ActiveFileName = "melvario-debug.log";
    public const string RolledPattern = "melvario-debug-*.log";
    /// <summary>The pre-rename size-rolled files, still matched so an upgrade does not orphan them.</summary>
    public const string LegacyPattern = "melvario-desktop-*.log";

    /// <summary>Record-day span after which the active file is closed and a fresh one started.</summary>
    private const int DefaultMaxRecordDays = 30;
    /// <summary>Total files retained, including the active one.</summary>
    private const int DefaultKeepFiles = 100;
    /// <summary>
    /// No BOM, so a newly created log file does not begin with a byte-order mark ahead of its first
    /// line.
    /// </summary>
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly string _path;
    private readonly string _statePath;
    private readonly ILogEncryptor _encryptor;
    private readonly DebugLogPolicy _policy;
    private readonly int _maxRecordDays;
    private readonly int _keepFiles;
    private readonly DebugLogState _state;
    private DateOnly? _lastRecordDate;
    /// <summary>The key segment currently appended to; replaced when a new file starts.</summary>
    private ILogSegmentWriter? _segment;
    /// <summary>True once the current file carries its header and banner.</summary>
    private bool _currentFileStarted;
    /// <summary>True once any banner reached a file - later ones note the continuation.</summary>
    private bool _bannerWritten;
    /// <summary>Launch stamp for the shutdown record's session-length figure.</summary>
    private DateTime? _launchedAtUtc;

    public FileLoggerProvider(string? directory = null, ILogEncryptor? encryptor = null,
        DebugLogPolicy? policy = null, int? maxRecordDays = null, int? keepFiles = null)
    {
        _directory = directory ?? DefaultLogDirectory;
        _encryptor = encryptor ?? new LogEncryptor();
        _policy = policy ?? new DebugLogPolicy();
        _maxRecordDays = maxRecordDays ?? DefaultMaxRecordDays;
        _keepFiles = keepFiles ?? DefaultKeepFiles;
        // Creating the folder is not wrapped in a try, so the constructor throws when the folder
        // cannot be created.
        Directory.CreateDirectory(_directory);
        _path = Path.Combine(_directory, ActiveFileName);
        _statePath = Path.Combine(_directory, "debug-log-state.json");
        _state = DebugLogState.Load(_statePath);
        // Restoring the last record day makes the first write after a restart on the same UTC day
        // skip the rollover check.
        _lastRecordDate = TryParseDate(_state.ActiveLastRecordDate);
        PruneOldLogs();
    }

    /// <summary>The debug log folder. Exposed so the UI can open the folder containing the log.</summary>
    public static string DefaultLogDirectory => LogLocations.DebugLogDirectory;
    public string FilePath => _path;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Deletes rolled and legacy debug-log files beyond the retention cap (the active file is never
    /// among them). Best-effort housekeeping; a failure to delete one file never stops the others.
    /// </summary>
    public void PruneOldLogs()
    {
        try
        {
            var directory = new DirectoryInfo(_directory);
            if (!directory.Exists)
            {
                return;
            }

            var rolled = directory.GetFiles(RolledPattern)
                .Concat(directory.GetFiles(LegacyPattern))
                .Where(f => !f.Name.Equals(ActiveFileName, StringComparison.OrdinalIgnoreCase))
                .DistinctBy(f => f.FullName)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(Math.Max(0, _keepFiles - 1)); // keepFiles includes the active file

            foreach (var old in rolled)
            {
                try { old.Delete(); }
                catch { /* best-effort housekeeping */ }
            }
        }
        catch
        {
            // best-effort housekeeping
        }
    }

    internal bool IsEnabled(string category, LogLevel level) => _policy.IsEnabled(category, level);

    internal void Write(string line)
    {
        // The lock serialises rollover, the header and the append across all loggers sharing this
        // provider.
        lock (_gate)
        {
            try
            {
                // Rolling happens before the text is built, so a new file's header and banner land
                // in the new file.
                RollIfDue(DateTime.UtcNow);
                var text = new StringBuilder();
                StartFileIfNeeded(text);
                text.Append(_encryptor.IsEnabled ? _segment!.Protect(line) : line).Append('\n');
                // File.AppendAllText is open-append-close per write, so a reader holding the file
                // open does not block later writes.
                File.AppendAllText(_path, text.ToString(), Utf8NoBom);
            }
            catch { /* never let logging throw */ }
        }
    }

    /// <summary>
    /// Stamps the start of this application run. Each launch appends to the ACTIVE file and only
    /// rolls it when a record-day rollover is due. The banner shows when a session started, what
    /// build it ran, and whether file logging was encrypted.
    /// </summary>
    public void WriteLaunchBanner()
    {
        lock (_gate)
        {
            try
            {
                _launchedAtUtc = DateTime.UtcNow;
                RollIfDue(_launchedAtUtc.Value);
                var text = new StringBuilder();
                StartFileIfNeeded(text);
                // The text is empty when this file was already started, for example on a second
                // call, and then nothing is appended.
                if (text.Length > 0)
                {
                    File.AppendAllText(_path, text.ToString(), Utf8NoBom);
                }
            }
            catch { /* never let logging throw */ }
        }
    }

    /// <summary>Stamps the end of a run - how long this session lasted, and that this is no crash.</summary>
    public void WriteSessionEnd()
    {
        lock (_gate)
        {
            try
            {
                // No exit marker is written in a run that never wrote to the file, so an exit line
                // alone never creates a file.
                if (!_currentFileStarted)
                {
                    return;
                }
                var text = new StringBuilder();
                StartFileIfNeeded(text);
                AppendMarker(text, "application exit, session lasted " + FormatSessionLength());
                File.AppendAllText(_path, text.ToString(), Utf8NoBom);
            }
            catch { /* never let logging throw */ }
        }
    }

    private string FormatSessionLength()
    {
        if (_launchedAtUtc is not { } launched)
        {
            return "unknown";
        }
        var span = DateTime.UtcNow - launched;
        // Example: 1 hour 5 minutes 3 seconds gives "1h 05m 03s". Hours are truncated and not
        // capped, so 25 hours shows as "25h ...".
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:00}m {span.Seconds:00}s"
            : $"{span.Minutes:00}m {span.Seconds:00}s";
    }

    /// <summary>
    /// Opens the current file's section: the starter block that holds this file's session key
    /// (encrypted only) followed by a banner or continuation marker.
    /// </summary>
    private void StartFileIfNeeded(StringBuilder text)
    {
        if (_currentFileStarted)
        {
            return;
        }
        if (_encryptor.IsEnabled)
        {
            // Each file gets its own segment. Its header line must come before any line protected
            // under it, so it is written ahead of the banner.
            _segment = _encryptor.BeginSegment();
            text.Append(_segment.HeaderLine).Append('\n');
        }
        AppendBanner(text);
        _currentFileStarted = true;
    }

    private void AppendBanner(StringBuilder text)
    {
        var what = _bannerWritten ? "log continued from previous file" : "application launch";
        var version = typeof(FileLoggerProvider).Assembly.GetName().Version?.ToString() ?? "unknown";
        // This is set before the marker is appended, so any later file start writes the
        // continuation wording.
        _bannerWritten = true;
        AppendMarker(text, what + ", MELVARIO desktop " + version + ", times UTC"
            + (!_encryptor.IsEnabled ? ", WARNING: log NOT encrypted - " + (_encryptor.DisabledReason ?? "no key available") : ""));
    }

    /// <summary>Appends one stamped marker line, encrypted under the current session key.</summary>
    private void AppendMarker(StringBuilder text, string body)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} INFO MELVARIO: {body}";
        text.Append(_encryptor.IsEnabled ? _segment!.Protect(line) : line).Append('\n');
    }

    /// <summary>
    /// Keeps record days within a file: when today is no longer covered and the file already
    /// spans the maximum number of record days, rename it to
    /// <c>melvario-debug-&lt;first&gt;_&lt;last&gt;[-n].log</c> (UTC record-day span stamp) and start a
    /// fresh active file. State is persisted so a restart continues the same span.
    /// </summary>
    private void RollIfDue(DateTime utcNow)
    {
        var today = DateOnly.FromDateTime(utcNow);

        // When the file is missing, the old segment is discarded so the next write starts the new
        // file with a fresh header. The span restarts at one day.
        if (!File.Exists(_path))
        {
            // A rolled or externally removed file is never written to - start a fresh span.
            _segment?.Dispose();
            _segment = null;
            _currentFileStarted = false;
            _state.ActiveRecordDays = 1;
            _state.ActiveFirstRecordDate = today.ToString("yyyy-MM-dd");
            _state.ActiveLastRecordDate = today.ToString("yyyy-MM-dd");
            _lastRecordDate = today;
            _state.Save(_statePath);
            return;
        }

        // Only UTC days that receive a record are counted, so one file can cover a longer calendar
        // span than the maximum number of record days.
        if (_lastRecordDate == today)
        {
            return;
        }

        // Example: with a maximum of 30, the first record on a 31st distinct record day rolls the
        // file.
        if (_state.ActiveRecordDays >= _maxRecordDays)
        {
            try
            {
                // UniqueRolledPath reads the state's first and last dates, so it must run before
                // they are reset. If the move fails, the day count is not advanced, so the rename
                // is retried on each later record day.
                File.Move(_path, UniqueRolledPath(), overwrite: false);
                _segment?.Dispose();
                _segment = null;
                _currentFileStarted = false;
                _state.ActiveRecordDays = 1;
                _state.ActiveFirstRecordDate = today.ToString("yyyy-MM-dd");
                PruneOldLogs();
            }
            catch
            {
                // Rename failed (for example another instance shares the folder):
                // keep appending to the same file.
            }
        }
        else
        {
            _state.ActiveRecordDays++;
            // This fills in a start date for state saved without one.
            _state.ActiveFirstRecordDate ??= today.ToString("yyyy-MM-dd");
        }
        _state.ActiveLastRecordDate = today.ToString("yyyy-MM-dd");
        _lastRecordDate = today;
        _state.Save(_statePath);
    }

    /// <summary>
    /// Builds the rolled name from the file's record-day span (<c>yyyyMMdd_yyyyMMdd</c>), falling
    /// back to the current UTC time stamp when the span is unknown, and appends <c>-n</c> when the
    /// name is already taken.
    /// </summary>
    private string UniqueRolledPath()
    {
        var firstStamped = _state.ActiveFirstRecordDate?.Replace("-", "");
        var lastStamped = _state.ActiveLastRecordDate?.Replace("-", "");
        // When either date is missing, the fallback name contains no '_', so the bundler tests
        // that file by its write time.
        var span = string.IsNullOrEmpty(firstStamped) || string.IsNullOrEmpty(lastStamped)
            ? DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")
            : firstStamped + "_" + lastStamped;
        var candidate = Path.Combine(_directory, "melvario-debug-" + span + ".log");
        // n starts at 2, so the first clash becomes -2.
        for (var n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(_directory, $"melvario-debug-{span}-{n}.log");
        }
        return candidate;
    }

    private static DateOnly? TryParseDate(string? value) =>
        DateOnly.TryParse(value, out var parsed) ? parsed : null;

    public void Dispose()
    {
        // Dispose writes no session-end marker; that needs an explicit call to WriteSessionEnd.
        lock (_gate)
        {
            // Nothing is held open between writes, so only the current session key needs releasing.
            _segment?.Dispose();
            _segment = null;
            _currentFileStarted = false;
        }
    }

    private sealed class FileLogger : ILogger
    {
        /// <summary>The logger's full category name - the one the filter uses.</summary>
        private readonly string _category;
        private readonly FileLoggerProvider _provider;
        private readonly string _shortCategory;
        private static readonly IDisposable NoopScope = new NullScope();

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
            // The category is a dotted namespace path; keep just the last segment.
            _shortCategory = category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NoopScope;

        public bool IsEnabled(LogLevel logLevel) => _provider.IsEnabled(_category, logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            var line = $"{stamp} {Abbrev(logLevel)} {message}";
            if (exception is not null)
            {
                // The exception's own multi-line output (message, stack trace) follows on its own
                // lines rather than being folded into the timestamp line.
                line += System.Environment.NewLine + exception;
            }
            _provider.Write(line);
        }

        /// <summary>The level as a fixed-width abbreviation: <c>TRC DBG INFO WARN ERR  CRIT</c>.</summary>
        internal static string Abbrev(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC ",
            LogLevel.Debug => "DBG ",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERR ",
            LogLevel.Critical => "CRIT",
            _ => "    ",
        };

        private sealed class NullScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
