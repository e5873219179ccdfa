namespace MELVARIO.Desktop.Services.Ecu;

public sealed record ModelScanResult(string ModelNumber, string RawMarker, int Address)
{
    /// <summary>True when the on-file marking is not the canonical marker.</summary>
    public bool WasManipulated => !ModelNumber.Contains(RawMarker, StringComparison.Ordinal);

    /// <summary>
    /// Swaps the found marker back in at positions 3 to 7 of the ten-character number.
    /// </summary>
    public string RawModelNumber => ModelNumber.Substring(0, 3) + RawMarker + ModelNumber.Substring(8);
}
