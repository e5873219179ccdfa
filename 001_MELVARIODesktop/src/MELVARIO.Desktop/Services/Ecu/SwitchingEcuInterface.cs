/*
 * Active reads source.Current on every call, so a change of source applies from the next call,
 * while a call already running stays on the interface it started with. The ECU operations forward
 * their arguments unchanged. The two configuration setters go to both underlying interfaces, so
 * whichever becomes active later already holds the latest scan options and probe order.
 */
using MELVARIO.Domain.Interfaces;
using MELVARIO.Domain.Models;
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The ECU interface the app uses: every call goes to the programmer-driven
/// <see cref="DllEcuInterface"/> or to the simulator, whichever <see cref="IEcuSourceService"/>
/// names at the time of the call. Scan and sweep settings reach both.
/// </summary>
public sealed class SwitchingEcuInterface(IEcuSourceService source, IEcuInterface hardware, IEcuInterface simulated)
    : IEcuInterface, IModelScanConfigurable, IProtocolSweepConfigurable
{
    /// <summary>
    /// Any EcuSource value other than Simulated selects the hardware interface.
    /// </summary>
    private IEcuInterface Active => source.Current == EcuSource.Simulated ? simulated : hardware;

    public Task<string?> GetEcuModelNumberAsync(CancellationToken ct = default) => Active.GetEcuModelNumberAsync(ct);

    public Task<EcuDetectionRead> ReadForDetectionAsync(IProgress<int>? progress = null, CancellationToken ct = default, ProtocolProfile? hint = null) =>
        Active.ReadForDetectionAsync(progress, ct, hint);

    public Task<byte[]> ReadBinAsync(IProgress<int>? progress, CancellationToken ct = default) => Active.ReadBinAsync(progress, ct);

    /// <summary>
    /// This, and LastWriteStartedOnErasedChip, read state from whichever interface is active now.
    /// After a switch, they report that interface's last run, not the run of the interface that did
    /// the detection or write.
    /// </summary>
    public byte[]? TryGetLastDetectionBin() => Active.TryGetLastDetectionBin();

    public Task WriteBinAsync(byte[] bin, IProgress<int>? progress, CancellationToken ct) => Active.WriteBinAsync(bin, progress, ct);

    public Task VerifyBinAsync(byte[] expected, IReadOnlyList<(int Offset, int Length)>? ignoreRanges = null, IProgress<int>? progress = null, CancellationToken ct = default) =>
        Active.VerifyBinAsync(expected, ignoreRanges, progress, ct);

    public Task<int> GetVoltageMillivoltsAsync(CancellationToken ct = default) => Active.GetVoltageMillivoltsAsync(ct);

    public Task<bool> IsBluetoothActiveAsync(CancellationToken ct = default) => Active.IsBluetoothActiveAsync(ct);

    public Task<string?> GetProgrammerFirmwareVersionAsync(CancellationToken ct = default) => Active.GetProgrammerFirmwareVersionAsync(ct);

    public Task<ProgrammerVersionInfo> GetProgrammerVersionsAsync(CancellationToken ct = default) => Active.GetProgrammerVersionsAsync(ct);

    public Task UpdateFirmwareAsync(FirmwareImage image, IProgress<int>? progress, CancellationToken ct = default) =>
        Active.UpdateFirmwareAsync(image, progress, ct);

    public Task<EcuIdentInfo> GetEcuIdentAsync(CancellationToken ct = default) => Active.GetEcuIdentAsync(ct);

    public bool LastWriteStartedOnErasedChip => Active.LastWriteStartedOnErasedChip;

    public Task<bool> PowerDownVppAsync() => Active.PowerDownVppAsync();

    public Task<string?> ReReadEcuModelNumberAsync(CancellationToken ct = default) => Active.ReReadEcuModelNumberAsync(ct);

    public Task ResetConnectionAsync(CancellationToken ct = default) => Active.ResetConnectionAsync(ct);

    public Task<bool> ProbeIsProgrammerAsync(string comPort, CancellationToken ct = default) => Active.ProbeIsProgrammerAsync(comPort, ct);

    /// <summary>
    /// Each side receives the options only if it implements IModelScanConfigurable. A side that
    /// does not is passed over without error.
    /// </summary>
    public void SetModelScanOptions(ModelScanOptions options)
    {
        (hardware as IModelScanConfigurable)?.SetModelScanOptions(options);
        (simulated as IModelScanConfigurable)?.SetModelScanOptions(options);
    }

    /// <summary>
    /// The probe order reaches both sides on the same terms, each only if it implements
    /// IProtocolSweepConfigurable.
    /// </summary>
    public void SetProbeOrder(IReadOnlyList<ProtocolProfile> profiles)
    {
        (hardware as IProtocolSweepConfigurable)?.SetProbeOrder(profiles);
        (simulated as IProtocolSweepConfigurable)?.SetProbeOrder(profiles);
    }
}
