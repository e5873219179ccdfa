namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Write an image to the real ECU on the connected programmer and verify it, with progress per step.
/// </summary>
public interface IHardwareFlashService
{
    /// <summary>
    /// Write then verify <paramref name="bin"/>; verify reads the ECU back and compares it to the image.
    /// </summary>
    Task<FlashResult> FlashAsync(byte[] bin, string melvarioId, IProgress<int>? writeProgress, IProgress<int>? verifyProgress, CancellationToken ct);
}
