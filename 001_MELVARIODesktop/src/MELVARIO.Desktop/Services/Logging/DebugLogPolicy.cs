using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// What is captured and at which level - two tiers:
/// <list type="bullet">
/// <item>the default tier captures <c>Warning</c> and above for every category;</item>
/// <item>the verbose categories (by default the ECU protocol, the flash service and the
///     programmer adapter) are captured from <c>Debug</c> on.</item>
/// </list>
/// </summary>
public sealed class DebugLogPolicy
{
    public const LogLevel DefaultLevel = LogLevel.Warning;
    public const LogLevel VerboseLevel = LogLevel.Debug;
    /// <summary>Category prefixes that get the verbose level.</summary>
    public static readonly string[] DefaultVerboseCategories =
    {
        // The ECU protocol driver and the flash service running above it. Prefix matches, not
        // whole-word, so nested categories need no entries of their own.
        "MELVARIO.Desktop.Services.Ecu.",
        "MELVARIO.Desktop.Services.FlashService",
        // The flash-programmer adapter.
        "MELVARIO.Desktop.Services.Programmer."
    };

    private readonly LogLevel _defaultLevel;
    private readonly LogLevel _verboseLevel;
    private readonly string[] _verboseCategories;

    public DebugLogPolicy(LogLevel? defaultLevel = null, LogLevel? verboseLevel = null,
        IEnumerable<string>? verboseCategories = null)
    {
        _defaultLevel = defaultLevel ?? DefaultLevel;
        _verboseLevel = verboseLevel ?? VerboseLevel;
        // Blank entries are dropped. An empty or all-blank list falls back to the defaults, so the
        // verbose tier can never be configured to match nothing.
        var categories = verboseCategories?.Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
        _verboseCategories = categories is { Length: > 0 } ? categories : DefaultVerboseCategories;
    }

    /// <summary>Everything at <c>Trace</c> for every category - diagnostics builds.</summary>
    public static DebugLogPolicy CaptureEverything() => new(LogLevel.Trace, LogLevel.Trace);

    /// <summary>
    /// Whether the level is enabled for the category - verbose categories use the verbose
    /// threshold, all others the default one.
    /// </summary>
    public bool IsEnabled(string category, LogLevel level)
    {
        // None is the highest LogLevel value and would pass any threshold, so it is rejected
        // explicitly.
        if (level == LogLevel.None) return false;
        // Matching is ordinal and case-sensitive. A prefix with no trailing dot, such as the
        // flash-service one, also matches any category that merely starts with that text.
        var threshold = IsEcuCategory(category) ? _verboseLevel : _defaultLevel;
        return level >= threshold;
    }

    /// <summary>The lowest level either tier lets through.</summary>
    public LogLevel LowestLevel => _verboseLevel < _defaultLevel ? _verboseLevel : _defaultLevel;

    private bool IsEcuCategory(string category) =>
        _verboseCategories.Any(prefix => category.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Builds a policy from a configured minimum level and verbose category list.</summary>
    public static DebugLogPolicy FromConfiguration(string? minimumLevel, IEnumerable<string>? categories)
    {
        // Only the default tier is configurable here; the verbose level stays Debug. A null or
        // unparseable value leaves the default at Warning.
        LogLevel? level = Enum.TryParse<LogLevel>(minimumLevel, ignoreCase: true, out var parsed)
            ? parsed : null;
        return new DebugLogPolicy(level, verboseCategories: categories);
    }
}
