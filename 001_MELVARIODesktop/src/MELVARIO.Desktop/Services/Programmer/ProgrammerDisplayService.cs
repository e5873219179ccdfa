using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ecu.Programmer;

namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Real <see cref="IProgrammerDisplay"/>: drives two lines of the programmer's LCD.
/// <list type="bullet">
/// <item>Line 3 shows <c>DETECTING...</c> while detection runs (unless an activity started after it),
/// the in-flight <see cref="ProgrammerActivity"/> otherwise, and the detected ECU's model number at rest.</item>
/// <item>Line 4 shows the installed tune name while at rest with a detected model; blank otherwise.</item>
/// </list>
/// Writes go through <see cref="IProgrammerDisplayWriter"/> and only issue when a line actually changed;
/// a failed write is retried on the next change.
/// </summary>
public sealed class ProgrammerDisplayService : IProgrammerDisplay
{
    private readonly IProgrammerDisplayWriter _writer;
    private readonly ILogger<ProgrammerDisplayService> _log;

    /// <summary>
    /// Guards the scopes, resting texts, last-written lines and sequence counters. Render runs only
    /// under this lock, so writer calls never overlap.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Scope> _scopes = [];

    private string? _restingModel;    // "MODEL: …"; null until a vehicle is detected
    private string? _restingTune;     // "TUNE: …";  null while no installed tune is known
    private string? _lastWritten;     // line 3 of the last successful write; null = must re-send
    private string? _lastWritten4;    // line 4 of the last successful write; null = must re-send

    // Comparing the latest scope's sequence number with the one recorded at Detecting's rising edge
    // decides whether line 3 shows the activity or DETECTING...
    private long _scopeSeq;
    private long _detectingSeq;
    private bool _detecting;

    public ProgrammerDisplayService(IProgrammerDisplayWriter writer, ILogger<ProgrammerDisplayService> log)
    {
        _writer = writer;
        _log = log;
    }

    public IDisposable Show(ProgrammerActivity activity)
    {
        var scope = new Scope(this, activity);
        lock (_gate)
        {
            // Seq increases with every Show, so a scope opened after detection began has a Seq
            // above _detectingSeq.
            scope.Seq = ++_scopeSeq;
            _scopes.Add(scope);
            Render();
        }
        return scope;
    }

    public void SetRestingEcuModel(string? displayModelNumber)
    {
        lock (_gate)
        {
            _restingModel = ProgrammerDisplayText.RestingModel(displayModelNumber) is { Length: > 0 } model ? model : null;
            Render();
        }
    }

    public void OnDetectionStateChanged(EcuDetectionState state, string? displayModelNumber, string? installedTuneName = null)
    {
        lock (_gate)
        {
            _restingModel = ProgrammerDisplayText.RestingModel(displayModelNumber) is { Length: > 0 } model ? model : null;
            _restingTune = ProgrammerDisplayText.RestingTune(installedTuneName, displayModelNumber) is { Length: > 0 } tune ? tune : null;

            var detecting = state == EcuDetectionState.Detecting;
            if (detecting && !_detecting) _detectingSeq = _scopeSeq;
            _detecting = detecting;

            Render();
        }
    }

    private void Render()
    {
        // Precedence is DETECTING... (unless a newer scope exists), then the newest live scope's
        // activity, then the resting model, then blank.
        var line = _detecting && (_scopes.Count == 0 || _scopes[^1].Seq <= _detectingSeq) ? ProgrammerDisplayText.Detecting
                 : _scopes.Count > 0 ? _scopes[^1].Activity switch
                 {
                     ProgrammerActivity.Reading => ProgrammerDisplayText.Reading,
                     ProgrammerActivity.Writing => ProgrammerDisplayText.Writing,
                     ProgrammerActivity.Verifying => ProgrammerDisplayText.Verifying,
                     var other => throw new ArgumentOutOfRangeException(nameof(_scopes), other, "Unhandled programmer activity"),
                 }
                 : (_restingModel ?? ProgrammerDisplayText.Blank);

        // An unchanged line is not sent again. A null _lastWritten never equals a line, which
        // forces a resend.
        if (line != _lastWritten)
        {
            try
            {
                if (_writer.TryWriteLine3(line)) _lastWritten = line;
                else
                {
                    _lastWritten = null; // no programmer (yet) — next change retries
                    _log.LogDebug("Programmer display: line 3 not written (no programmer?) - wanted {Text}", line);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Programmer display: line 3 write threw - wanted {Text}", line);
                // Exceptions are logged and not rethrown, so Show, Dispose and the detection
                // callbacks never fail because of the display.
                _lastWritten = null;
            }
        }

        // The tune shows only while nothing is taking place and a model is known.
        var showTune = !_detecting && _scopes.Count == 0 && _restingModel != null;
        var line4 = showTune ? (_restingTune ?? ProgrammerDisplayText.Blank) : ProgrammerDisplayText.Blank;

        if (line4 == _lastWritten4) return;
        try
        {
            if (_writer.TryWriteLine4(line4)) _lastWritten4 = line4;
            else
            {
                _lastWritten4 = null;
                _log.LogDebug("Programmer display: line 4 not written (no programmer?) - wanted {Text}", line4);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Programmer display: line 4 write threw - wanted {Text}", line4);
            _lastWritten4 = null;
        }
    }

    /// <summary>The display lost its contents: forget what was written and send both lines again.</summary>
    public void NotifyDisplayLost()
    {
        lock (_gate)
        {
            _lastWritten = null;
            _lastWritten4 = null;
            Render();
        }
    }

    private void Release(Scope scope)
    {
        lock (_gate)
        {
            // A scope that is no longer in the list causes no re-render.
            if (!_scopes.Remove(scope)) return;
            Render();
        }
    }

    /// <summary>One live <see cref="Show"/> scope — disposing twice does nothing, and removal is by
    /// identity (never by LIFO position, so overlapping scopes can't remove each other).</summary>
    private sealed class Scope : IDisposable
    {
        private readonly ProgrammerDisplayService _owner;
        private bool _released;

        public ProgrammerActivity Activity { get; }
        public long Seq; // set under the owner's gate by Show

        public Scope(ProgrammerDisplayService owner, ProgrammerActivity activity)
        {
            _owner = owner;
            Activity = activity;
        }

        public void Dispose()
        {
            if (_released) return;
            _released = true;
            _owner.Release(this);
        }
    }
}

/// <summary>Real <see cref="IProgrammerDisplayWriter"/>: writes the lines through <see cref="UCommsMsg"/>.</summary>
public sealed class UCommsProgrammerDisplayWriter : IProgrammerDisplayWriter
{
    public bool TryWriteLine3(string text) => UCommsMsg.DisplayLine3Set(text);

    public bool TryWriteLine4(string text) => UCommsMsg.DisplayLine4Set(text);
}

/// <summary>Non-rig <see cref="IProgrammerDisplayWriter"/> — every write gets the "no programmer yet" verdict.</summary>
public sealed class NullProgrammerDisplayWriter : IProgrammerDisplayWriter
{
    public bool TryWriteLine3(string text) => false;
    public bool TryWriteLine4(string text) => false;
}

/// <summary>Pure text sizing for the programmer's 20-character LCD line; no I/O, unit-tested.</summary>
internal static class ProgrammerDisplayText
{
    public const string Detecting = "DETECTING...";
    public const string Reading = "READING...";
    public const string Writing = "WRITING...";
    public const string Verifying = "VERIFYING...";

    /// <summary>Prefix of the resting model line.</summary>
    public const string EcuModelPrefix = "MODEL: ";

    /// <summary>Prefix of the installed tune line.</summary>
    public const string TunePrefix = "TUNE: ";

    public const string Blank = "";

    /// <summary>Width of the display line.</summary>
    public const int MaxLength = 20;

    /// <summary>
    /// <see cref="TunePrefix"/> + the installed tune's name, with a leading repeat of the model number
    /// dropped, clipped to <see cref="MaxLength"/>; blank when there is no tune name.
    /// </summary>
    public static string RestingTune(string? tuneVariantName, string? displayModelNumber = null)
    {
        var name = tuneVariantName?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            // Drop a model number repeated at the start of the tune name.
            var model = displayModelNumber?.Trim();
            // The match ignores case. Example: tune "ABC123 - Stage 1" with model "abc123" leaves
            // "Stage 1", which renders as "TUNE: Stage 1".
            if (!string.IsNullOrEmpty(model) && name.StartsWith(model, StringComparison.OrdinalIgnoreCase))
                name = name[model.Length..].TrimStart(' ', '-', ':');
        }

        // The name is fitted alone to test whether it is empty, then the prefixed line is clipped
        // again. A 20-character name keeps only 14 characters after the 6-character "TUNE: ".
        var fit = Fit(name);
        // No installed tune — the line stays empty, the TUNE prefix alone is noise.
        return fit.Length == 0 ? Blank : Fit(TunePrefix + fit);
    }

    public static string RestingModel(string? modelNumber)
    {
        var fit = Fit(modelNumber);
        // "MODEL: " takes 7 characters, so at most 13 model characters show.
        return fit.Length == 0 ? Blank : Fit(EcuModelPrefix + fit);
    }

    /// <summary>
    /// Normalise to printable ASCII (control characters dropped, anything else outside space..'~'
    /// becomes '?'), clip to <see cref="MaxLength"/>, trim trailing space.
    /// </summary>
    public static string Fit(string? text)
    {
        // Null, empty and whitespace-only input all give Blank.
        if (string.IsNullOrWhiteSpace(text)) return Blank;

        var sb = new System.Text.StringBuilder(MaxLength);
        var s = text.Trim();
        foreach (var c in s)
        {
            // The cap counts kept characters only, so dropped control characters do not use up the
            // width.
            if (sb.Length == MaxLength) break;
            if (char.IsControl(c)) continue;
            // Anything outside printable ASCII becomes one '?' per UTF-16 unit. For example, a
            // surrogate pair yields "??".
            sb.Append(c is >= (char)0x20 and <= (char)0x7E ? c : '?');
        }
        // Clipping can stop on a space, so the result may be shorter than 20 characters.
        return sb.ToString().TrimEnd();
    }
}
