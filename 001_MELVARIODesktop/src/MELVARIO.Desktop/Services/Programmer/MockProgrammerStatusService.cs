namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// <see cref="IProgrammerStatusService"/> for environments without the hardware. Once started it reports
/// a connected programmer with constant 13.5 V, port "MOCK", serial "MOCK-STM32-001" and firmware
/// "1.0.0", and sends no traffic.
/// </summary>
public sealed class MockProgrammerStatusService : IProgrammerStatusService
{
    /// <summary>
    /// Keeps its default value until StartAsync runs. Before that, VoltageV is also null.
    /// </summary>
    public ProgrammerConnectionState ConnectionState { get; private set; }
    public decimal? VoltageV { get; private set; }
    public string ComPortName => "MOCK";
    public string CpuSerial => "MOCK-STM32-001";
    public string? FirmwareVersion => "1.0.0";

    /// <summary>
    /// The age is always zero because the mock never goes stale. Example: 13.5 V gives (13500,
    /// 00:00:00). The cast truncates below one millivolt.
    /// </summary>
    public (int Millivolts, TimeSpan Age)? LastVoltageReading =>
        VoltageV is { } v ? ((int)(v * 1000), TimeSpan.Zero) : null;

    public event EventHandler? StatusChanged;

    public async Task StartAsync(CancellationToken ct = default)
    {
        ConnectionState = ProgrammerConnectionState.Connected;
        VoltageV = 13.5m;
        StatusChanged?.Invoke(this, EventArgs.Empty);
        // Blocks until the token is cancelled, then swallows the cancellation, so the task
        // completes normally instead of faulting.
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
    }

    // The mock's version is fixed, so there is nothing to re-read.
    public Task RefreshFirmwareVersionAsync(CancellationToken ct = default) => Task.CompletedTask;

    public void BeginFirmwareUpdate() { /* no live I/O to suspend */ }
    public void EndFirmwareUpdate() { }
}
