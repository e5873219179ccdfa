namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Chooses whether the app talks to a real ECU or to the simulator.
///
/// The startup source is resolved by the caller and handed in; <see cref="Use"/> switches the
/// current source and raises <see cref="Changed"/> when it actually changes.
/// </summary>
public sealed class EcuSourceService(EcuSource startup) : IEcuSourceService
{
    public EcuSource Startup { get; } = startup;

    public EcuSource Current { get; private set; } = startup;

    public event EventHandler? Changed;

    public void Use(EcuSource source)
    {
        // Selecting the current source again raises nothing.
        if (Current == source)
        {
            return;
        }

        // Current is updated before the event, so handlers read the new source. Handlers run on
        // the calling thread.
        Current = source;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
