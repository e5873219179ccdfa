namespace MELVARIO.Shared.Logging;

/// <summary>One line read back from a log: its text and whether it was encrypted and could be opened.</summary>
public readonly record struct LogLine(string Text, bool WasEncrypted, bool DecryptFailed)
{
    public static LogLine Cleartext(string text) => new(text, false, false);

    public static LogLine Opened(string text) => new(text, true, false);

    /// <summary>
    /// Empty text with both flags set; TryOpenAny only checks DecryptFailed to move on.
    /// </summary>
    public static LogLine Unreadable() => new("", true, true);
}
