namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Whether a programmer operation is writing or reading ECU flash right now, and which ECU it has on
/// the bench. The operator's sign-out consults this: pulling the plug mid-operation is what bricks a
/// unit.
/// </summary>
public interface IEcuFlashStateService
{
    /// <summary>True from <see cref="Begin"/> until <see cref="End"/>.</summary>
    bool IsActive { get; }

    /// <summary>The live operation, or null when idle.</summary>
    ActiveEcuOperation? Current { get; }

    /// <summary>Raised whenever <see cref="IsActive"/> changes.</summary>
    event EventHandler StateChanged;

    /// <summary>Called before the bench connects/reads/writes. Cheap, synchronous, must not throw.</summary>
    void Begin();

    /// <summary>
    /// Name the ECU and operation once it's known — ready for the operator's "are you sure" sign-out
    /// prompt.
    /// </summary>
    void Describe(string operation, Guid? programmerDeviceId, Guid? licenceKey);

    /// <summary>Called from the operation's finally block, success or failure. Cheap, synchronous, must not throw.</summary>
    void End();
}
