namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Configuration for the model-marking scan, kept as data rather than constants.
/// </summary>
public sealed record ModelScanOptions(int WindowStartAddress, int WindowEndAddress, IReadOnlyList<string> Markers)
{
    /// <summary>
    /// The first marker is the canonical form. A '.' in a marker matches any
    /// uppercase letter or digit.
    /// </summary>
    public static ModelScanOptions Default { get; } = new(
        WindowStartAddress: 0x3FF1E,
        WindowEndAddress: 0x3FF6B,
        Markers: ["8591A", "X591A", "Y591A", "SC..A"]);
}
