namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// A packaged log archive: its content, its file name and how many log files
/// went into it.
/// </summary>
public sealed record DebugLogBundle(byte[] Content, string FileName, int FileCount);
