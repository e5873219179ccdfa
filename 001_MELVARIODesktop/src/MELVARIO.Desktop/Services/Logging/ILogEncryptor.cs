namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Seals log segments encrypted.
/// </summary>
public interface ILogEncryptor
{
    /// <summary>Whether segments will be encrypted.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// When <see cref="IsEnabled"/> is false, the plain-language reason; null while enabled.
    /// </summary>
    string? DisabledReason { get; }

    /// <summary>
    /// Begin a new per-segment state.
    /// </summary>
    ILogSegmentWriter BeginSegment();
}
