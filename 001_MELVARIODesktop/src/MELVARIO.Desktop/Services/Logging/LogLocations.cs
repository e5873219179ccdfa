using System.IO;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// The local directories where the client keeps its logs.
/// </summary>
public static class LogLocations
{
    /// <summary>
    /// The flash-log directory for this environment.
    /// </summary>
    public static string FlashLogDirectory => LogDirectory;

    /// <summary>
    /// The debug log directory for this environment.
    /// </summary>
    public static string DebugLogDirectory => LogDirectory;

    /// <summary>
    /// Turns an absolute path into a key safe to compare across sessions. Paths
    /// under <paramref name="sharedRoot"/> (else LegacyRoot) are returned relative
    /// to that root, so the key does not embed the user's LocalAppData directory.
    /// Falls back to the bare file name when the path is outside the root or
    /// cannot be normalised.
    /// </summary>
    public static string WatermarkKey(string path, string? sharedRoot = null)
    {
        // Any failure while resolving either path, not only I/O errors, falls back to the bare
        // file name.
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(sharedRoot ?? LegacyRoot);
            // Adding the separator keeps a sibling such as MELVARIO2\a.log from matching the
            // MELVARIO root as a prefix.
            var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            // Comparison ignores case, so the same file reached through different casing yields
            // the same key.
            if (full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                return full[rootWithSep.Length..];
        }
        catch
        {
            // GetFullPath / normalisation failed - fall through to the bare name.
        }
        // Reached both on failure and for paths outside the root. Two files with the same name in
        // different folders then share a key.
        return Path.GetFileName(path);
    }

    /// <summary>
    /// The shared root before mode separation: %LocalAppData%\NCDS.
    /// </summary>
    public static string LegacyRoot { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELVARIO");

    /// <summary>
    /// The log directory of the layout before mode separation.
    /// </summary>
    public static string LegacyDebugLogDirectory { get; } = Path.Combine(LegacyRoot, "logs");

    /// <summary>
    /// This client's environment label, from DOTNET_ENVIRONMENT ("Production" when unset).
    /// </summary>
    public static string LaunchMode { get; } =
        SanitiseMode(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"));

    /// <summary>
    /// One root per environment, so logs of different environments are kept
    /// separate rather than interleaved.
    /// </summary>
    public static string ModeRoot { get; } =
        Path.Combine(LegacyRoot, LaunchMode);

    /// <summary>All flash/file logging lives here: MELVARIO\&lt;mode&gt;\logs.</summary>
    public static string LogDirectory { get; } = Path.Combine(ModeRoot, "logs");

    /// <summary>
    /// A mode is a directory segment, so invalid file-name characters become
    /// underscores. An empty mode - and anything that cannot be made safe - is
    /// "Production".
    /// </summary>
    internal static string SanitiseMode(string? mode)
    {
        // Whitespace-only input is trimmed to empty and falls back to "Production".
        var m = mode?.Trim();
        if (string.IsNullOrEmpty(m)) return "Production";

        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(m.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A name made only of dots, such as "." or "..", would point at the current or parent
        // directory as a path segment, so it falls back as well.
        if (safe.Length == 0 || safe.All(c => c == '.')) return "Production";
        return safe;
    }
}
