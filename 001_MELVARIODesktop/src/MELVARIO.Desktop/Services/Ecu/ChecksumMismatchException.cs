namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when a downloaded tune file does not match its expected checksum.
/// </summary>
public sealed class ChecksumMismatchException : Exception
{
    /// <summary>
    /// Both strings must be at least 8 characters, because the [..8] range throws on anything
    /// shorter.
    /// </summary>
    public ChecksumMismatchException(string expected, string actual)
        : base($"Tune file integrity check failed (expected {expected[..8]}…, got {actual[..8]}…). " +
               "The download may be corrupt — please retry.")
    {
    }
}
