namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// What the flashing engine is doing, counted in and out.
///
/// A flash or a read takes minutes, and the app must stay put while it runs. Callers read
/// <see cref="IsActive"/> and listen to <see cref="StateChanged"/> to learn when an operation
/// starts and ends.
///
/// Callers <b>must</b> pair <see cref="Begin"/> with <see cref="End"/> in a finally
/// block. There is no dispose - it would be easy to forget and the type is a long-lived
/// singleton.
/// </summary>
public sealed class EcuFlashStateService : IEcuFlashStateService
{
    private readonly object _lock = new();

    /// <summary>
    /// Nesting depth. It counts Begin calls not yet matched by End, so nested operations keep the
    /// engine busy until the outermost one ends.
    /// </summary>
    private int _depth;

    private ActiveEcuOperation? _current;

    /// <summary>
    /// True while a flash or read is running.
    /// </summary>
    public bool IsActive => _depth > 0;

    /// <summary>
    /// What the engine is doing at this moment, or null when it is idle.
    /// </summary>
    public ActiveEcuOperation? Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Fires on 0 → 1 and on 1 → 0, on the calling thread.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Marks the engine busy.
    /// </summary>
    public void Begin()
    {
        // Increment returns the new depth, so only the first of nested Begins raises StateChanged.
        if (Interlocked.Increment(ref _depth) == 1)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Attaches the details of a started operation: what is being done, for which licence,
    /// and - for a flash - with which programmer.
    ///
    /// Safe to call more than once: device and licence are kept from the previous call when
    /// not given, so the caller can state the licence before the device has been resolved.
    /// </summary>
    /// <param name="operation">What is being done.</param>
    /// <param name="programmerDeviceId">The device performing it, where relevant.</param>
    /// <param name="licenceKey">The licence the operation verifies against, where there is one.</param>
    public void Describe(string operation, Guid? programmerDeviceId, Guid? licenceKey)
    {
        lock (_lock)
        {
            // Details given while nothing is running are dropped, so no description outlives the
            // End that cleared it.
            if (_depth <= 0)
            {
                return;
            }

            // For example, Describe("Flash", null, L) and then Describe("Flash", D, null) leaves
            // device D with licence L.
            _current = new ActiveEcuOperation(
                operation,
                programmerDeviceId ?? _current?.ProgrammerDeviceId,
                licenceKey ?? _current?.LicenceKey);
        }
    }

    /// <summary>
    /// Marks the operation finished.
    /// </summary>
    public void End()
    {
        // Only the End that brings the depth back to zero clears the details and raises
        // StateChanged.
        var depth = Interlocked.Decrement(ref _depth);
        if (depth == 0)
        {
            lock (_lock)
            {
                _current = null;
            }

            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
