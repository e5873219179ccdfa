using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Programmer;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Centralised disconnect detection. Subscribes to
/// <see cref="IProgrammerStatusService.StatusChanged"/> for the lifetime of
/// the app; on the transition from Connected to Disconnected, if a managed
/// flash operation is in progress (<see cref="IEcuFlashStateService.IsActive"/>),
/// records a `hardware_disconnected_during_op` row.
///
/// The monitor does not distinguish a user-initiated disconnect from an
/// involuntary one: every route that publishes
/// <see cref="IProgrammerStatusService.StatusChanged"/> is observed. An
/// operation without a programmer device id is not recorded.
/// </summary>
public sealed class HardwareDisconnectMonitor : IDisposable
{
    private readonly IProgrammerStatusService _programmer;
    private readonly IEcuFlashStateService _flashState;
    private readonly IFlashLogService _flashLog;
    private readonly Microsoft.Extensions.Logging.ILogger<HardwareDisconnectMonitor> _log;
    /// <summary>
    /// Last connection state seen, so each StatusChanged event can be judged as a transition rather
    /// than as a bare state.
    /// </summary>
    private ProgrammerConnectionState _last;

    public HardwareDisconnectMonitor(
        IProgrammerStatusService programmer,
        IEcuFlashStateService flashState,
        IFlashLogService flashLog,
        Microsoft.Extensions.Logging.ILogger<HardwareDisconnectMonitor> log)
    {
        _programmer = programmer;
        _flashState = flashState;
        _flashLog = flashLog;
        _log = log;
        // Seeded before subscribing, so the first event compares against the real starting state,
        // not the enum default.
        _last = programmer.ConnectionState;
        _programmer.StatusChanged += OnStatusChanged;
    }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        var current = _programmer.ConnectionState;
        var prev = _last;
        // Advanced before the filters, so every event moves the baseline, including ones that
        // record nothing.
        _last = current;
        // Only the Connected-to-Disconnected edge counts. A second Disconnected event finds prev
        // already Disconnected, so one drop records at most once.
        if (prev != ProgrammerConnectionState.Connected || current != ProgrammerConnectionState.Disconnected) return;
        if (!_flashState.IsActive) return;
        var op = _flashState.Current;
        // The task is discarded so the handler stays synchronous. RecordAsync catches its own
        // failures, so nothing surfaces from the discarded task.
        _ = RecordAsync(op);
    }

    private async Task RecordAsync(ActiveEcuOperation? op)
    {
        // Also covers Current being null even though IsActive was true.
        if (op?.ProgrammerDeviceId is not { } progId) return;
        try
        {
            await _flashLog.RecordAsync(new FlashLogEntry(
                Timestamp: DateTimeOffset.UtcNow,
                Operation: op.Operation,
                LicenceKey: op.LicenceKey,
                BinFileId: null,
                ProgrammerDeviceId: progId,
                EntryId: Guid.NewGuid(),
                Event: "hardware_disconnected_during_op",
                Outcome: "disconnected",
                Reason: "The programmer was disconnected while an ECU operation was in progress. The unit's state is unknown — reconnect and verify it before further work.",
                VoltageMillivolts: null));
        }
        catch (Exception ex)
        {
            // A failed log write is only logged as a warning, never rethrown, because the task has
            // no observer.
            _log.LogWarning(ex, "Mid-operation hardware disconnect not recorded");
        }
    }

    /// <summary>
    /// Without this, the programmer service keeps a reference to the monitor and keeps invoking it
    /// after disposal.
    /// </summary>
    public void Dispose() => _programmer.StatusChanged -= OnStatusChanged;
}
