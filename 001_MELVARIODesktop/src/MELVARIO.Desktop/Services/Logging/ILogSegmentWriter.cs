namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Per-segment framing state.
/// </summary>
public interface ILogSegmentWriter : IDisposable
{
    /// <summary>
    /// The segment's self-describing first line.
    /// </summary>
    string HeaderLine { get; }

    /// <summary>Returns the protected form of a line.</summary>
    string Protect(string plaintextLine);
}
