using MELVARIO.Shared.Dtos.Device;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Registration-first contract: on connect, check the registry and publish
/// a readiness state.
/// </summary>
public interface IDeviceService
{
    /// <summary>
    /// Raised after a readiness evaluation. Carries the snapshot belonging to
    /// that evaluation together with the readiness it produced, paired in one
    /// record so subscribers cannot read values from different evaluations.
    /// </summary>
    event EventHandler<DeviceStateChangedArgs> StateChanged;

    /// <summary>
    /// The current readiness. "device not ready" is a refusal only when this
    /// equals <see cref="DeviceReadiness.NotReady"/>.
    /// </summary>
    DeviceReadiness CurrentReadiness { get; }

    /// <summary>Which branch produced the readiness.</summary>
    DeviceUnreadyReason CurrentUnreadyReason { get; }

    /// <summary>Whether the connected device may have its firmware flashed.</summary>
    bool CanFlashFirmware { get; }

    /// <summary>
    /// A local note naming why a readiness check flagged the unit.
    /// Default null so test doubles keep compiling.
    /// </summary>
    public string DetectionNote => null;

    /// <summary>
    /// Default null, like DetectionNote. Default members are reachable only through an
    /// IDeviceService reference, not through the implementing class.
    /// </summary>
    public string RefusalMessage => null;
    string ConnectedCpuSerial { get; }
    /// <summary>
    /// Nullable, so a reading may be absent; callers must handle null.
    /// </summary>
    double? LiveVoltage { get; }
    bool VoltageLow { get; }
    string FirmwareVersion { get; }
    Guid? ProgrammerDeviceId { get; }
    /// <summary>
    /// The bool is the only result this contract declares for the registration attempt.
    /// </summary>
    Task<bool> RegisterOrRequestAsync(CancellationToken ct = default);
    bool IsForeignOwned { get; }
    /// <summary>
    /// True when ownership of the connected device has been explicitly
    /// requested and is awaiting confirmation.
    /// </summary>
    bool DeviceTransferRequested { get; }

    /// <summary>
    /// Issues a device-transfer request for the connected programmer.
    /// </summary>
    Task<DeviceTransferRequestOutcome> RequestDeviceTransferAsync(CancellationToken ct = default);

    /// <summary>
    /// isAdmin defaults to false, so a call passing only signedIn is treated as non-admin.
    /// </summary>
    void SetSignedIn(bool signedIn, bool isAdmin = false);
    /// <summary>
    /// Re-evaluates the device readiness and publishes the result through
    /// <see cref="StateChanged"/>.
    /// </summary>
    void RefreshReadiness();

    Task<IReadOnlyList<MyDeviceDto>> GetMyDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs one readiness evaluation on demand, awaitable. The default does
    /// nothing and completes at once.
    /// </summary>
    public Task ReconcileNowAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// Payload of <see cref="IDeviceService.StateChanged"/>. A record because
/// every field is init-only and holders must never mutate a published
/// reading.
/// </summary>
public record DeviceStateChangedArgs(
    DeviceReadiness Readiness,
    string? CpuSerial,
    double? Voltage,
    string? FirmwareVersion);
