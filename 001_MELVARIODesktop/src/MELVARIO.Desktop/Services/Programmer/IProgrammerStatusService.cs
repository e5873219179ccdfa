namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Surface for the programmer status card: connection state, COM port, CPU serial, firmware version,
/// and live voltage. <see cref="MockProgrammerStatusService"/> serves environments without the hardware.
/// </summary>
public interface IProgrammerStatusService
{
    ProgrammerConnectionState ConnectionState { get; }

    /// <summary>Live programmer voltage (volts); null until the first reading lands.</summary>
    decimal? VoltageV { get; }

    /// <summary>The last voltage reading and when it was taken; null by default.</summary>
    (int Millivolts, TimeSpan Age)? LastVoltageReading => null;

    /// <summary>Detection finding attached by the implementation; null by default.</summary>
    string? DetectionNote => null;

    /// <summary>The current programmer connection; null by default.</summary>
    Guid? ConnectionId => null;

    /// <summary>COM port of the programmer, e.g. "COM2"; null when unknown/disconnected.</summary>
    string? ComPortName { get; }

    /// <summary>Programmer CPU serial; null until known.</summary>
    string? CpuSerial { get; }

    /// <summary>Programmer firmware version; null until captured.</summary>
    string? FirmwareVersion { get; }

    /// <summary>Re-reads the programmer firmware version.</summary>
    Task RefreshFirmwareVersionAsync(CancellationToken ct = default);

    /// <summary>
    /// Carries no payload, so handlers read the properties again to see what changed.
    /// </summary>
    event EventHandler? StatusChanged;

    /// <summary>Runs the status loop; call once at app start. Returns when cancelled.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>
    /// Suspends live programmer I/O while a firmware update owns the device. Paired with
    /// <see cref="EndFirmwareUpdate"/>.
    /// </summary>
    void BeginFirmwareUpdate();

    /// <summary>Resumes programmer I/O after <see cref="BeginFirmwareUpdate"/>.</summary>
    void EndFirmwareUpdate();
}
