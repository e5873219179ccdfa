namespace MELVARIO.Domain.Models;

/// <summary>
/// Which firmware region the update flow flashes.
/// </summary>
public enum FirmwareTarget
{
    /// <summary>
    /// Value zero, so an unset FirmwareTarget means Application.
    /// </summary>
    Application,
    Loader
}
