namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The one place that knows whether a programmer firmware update is in
/// progress.
///
/// Reference-counted: nested Begin/End pairs raise <see cref="StateChanged"/>
/// only when the first one begins and when the last one ends.
/// </summary>
public sealed class FirmwareUpgradeStateService : IFirmwareUpgradeStateService
{
    private int _depth;

    public bool IsActive => _depth > 0;

    public event EventHandler? StateChanged;

    public void Begin()
    {
        // Interlocked keeps the count exact when Begin and End run on different threads. Only the
        // call that moves the count from 0 to 1, or from 1 to 0, raises the event.
        if (Interlocked.Increment(ref _depth) == 1)
            StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void End()
    {
        if (Interlocked.Decrement(ref _depth) == 0)
            StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
