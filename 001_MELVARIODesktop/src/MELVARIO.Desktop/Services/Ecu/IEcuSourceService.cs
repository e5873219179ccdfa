namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Which device the app is operating on: a real ECU or the simulator.
///
/// <see cref="Startup"/> is resolved by the caller and never changed afterwards;
/// <see cref="Current"/> is the source in use and changes through <see cref="Use"/>.
/// </summary>
public interface IEcuSourceService
{
    /// <summary>
    /// This is fixed at construction. Use changes only Current, so Startup still shows how the app
    /// began after a switch.
    /// </summary>
    EcuSource Startup { get; }

    /// <summary>The source in use right now.</summary>
    EcuSource Current { get; }

    /// <summary>
    /// The event carries no arguments. Handlers read Current for the new source.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Selects the source and raises <see cref="Changed"/> when it differs from the current one.
    /// </summary>
    void Use(EcuSource source);

    /// <summary>True when the simulator, rather than a real ECU, is in use.</summary>
    public bool IsSimulated => Current == EcuSource.Simulated;
}
