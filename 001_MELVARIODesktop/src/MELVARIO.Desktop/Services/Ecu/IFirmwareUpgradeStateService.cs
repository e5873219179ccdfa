namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Whether a programmer firmware upgrade is running right now. Distinct from
/// <see cref="IEcuFlashStateService"/>, which tracks ECU operations.
/// </summary>
public interface IFirmwareUpgradeStateService
{
    /// <summary>True from <see cref="Begin"/> until <see cref="End"/>.</summary>
    bool IsActive { get; }

    /// <summary>Raised whenever <see cref="IsActive"/> changes.</summary>
    event EventHandler StateChanged;

    /// <summary>Called before the utility writes. Cheap, synchronous, must not throw.</summary>
    void Begin();

    /// <summary>Called from the operation's finally block, success or failure. Cheap, synchronous, must not throw.</summary>
    void End();
}
