namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The operator-facing firmware update sequence.
/// </summary>
public interface IFirmwareUpdateFlow
{
    /// <summary>
    /// Checks the connected programmer's firmware; if a newer build is available and the operator
    /// accepts, updates it and re-checks.
    /// </summary>
    /// <returns>
    /// The final check result, or null if no check could be made at all.
    /// </returns>
    Task<FirmwareCheckResult?> CheckAndOfferAsync();
}
