using MELVARIO.Domain.Models;
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Domain.Interfaces;

/// <summary>
/// Result of an ident read used by the detection &amp; write flow.
/// </summary>
/// <param name="ChipErased">
/// True when the programmer reported a chip-erased state.
/// </param>
/// <param name="NoResponse">
/// True when the programmer did not respond to the read.
/// </param>
public sealed record EcuDetectionRead(
    string? ModelNumber,
    string? Serial,
    string LicenceKeyHex,
    string AlnovexKeyHex,
    string TuneIdHex,
    string AuditBlockHex,
    int BinSizeBytes,
    bool ChipErased = false,
    string? Error = null,
    bool NoResponse = false);

/// <summary>
/// Members with bodies below are default implementations; they can be called only through an
/// IEcuInterface reference, not through the implementing class's own type unless it declares them
/// itself.
/// </summary>
public interface IEcuInterface
{
    /// <summary>
    /// ReReadEcuModelNumberAsync falls back to this call unless an implementation overrides it.
    /// </summary>
    Task<string?> GetEcuModelNumberAsync(CancellationToken ct = default);

    /// <summary>
    /// Each call replaces the bytes that TryGetLastDetectionBin returns; the hint is optional and
    /// may be left null.
    /// </summary>
    Task<EcuDetectionRead> ReadForDetectionAsync(
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        ProtocolProfile? hint = null);

    /// <summary>
    /// Progress is nullable but has no default, so callers pass null explicitly when they want no
    /// reporting.
    /// </summary>
    Task<byte[]> ReadBinAsync(IProgress<int>? progress, CancellationToken ct = default);

    /// <summary>
    /// Bytes from the most recent <see cref="ReadForDetectionAsync"/> call, or null
    /// if none has happened.
    /// </summary>
    byte[]? TryGetLastDetectionBin();

    /// <summary>
    /// Unlike the read calls, the token has no default, so every caller must supply one.
    /// </summary>
    Task WriteBinAsync(byte[] bin, IProgress<int>? progress, CancellationToken ct);

    /// <summary>
    /// Verify the on-chip contents against <paramref name="expected"/>.
    /// <paramref name="ignoreRanges"/> are (offset, length) byte ranges that the comparison
    /// skips.
    /// </summary>
    Task VerifyBinAsync(byte[] expected, IReadOnlyList<(int Offset, int Length)>? ignoreRanges = null, IProgress<int>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Reads the programmer's reported supply voltage in millivolts.
    /// </summary>
    Task<int> GetVoltageMillivoltsAsync(CancellationToken ct = default);

    /// <summary>
    /// True when the programmer reports Bluetooth as active.
    /// </summary>
    Task<bool> IsBluetoothActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the programmer firmware version string, if available.
    /// </summary>
    Task<string?> GetProgrammerFirmwareVersionAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads the programmer's firmware region versions. A region that didn't respond
    /// reads as null.
    /// </summary>
    Task<ProgrammerVersionInfo> GetProgrammerVersionsAsync(CancellationToken ct = default);

    Task UpdateFirmwareAsync(FirmwareImage image, IProgress<int>? progress, CancellationToken ct = default);

    Task<EcuIdentInfo> GetEcuIdentAsync(CancellationToken ct = default);

    /// <summary>
    /// Implementations that do not override this always report false, whatever chip state the last
    /// write actually saw.
    /// </summary>
    public bool LastWriteStartedOnErasedChip => false;

    /// <summary>
    /// Default is a no-op that reports success.
    /// </summary>
    public Task<bool> PowerDownVppAsync() => Task.FromResult(true);

    /// <summary>
    /// Re-reads the chip's model number. Default implementation delegates to
    /// <see cref="GetEcuModelNumberAsync"/>.
    /// </summary>
    public Task<string?> ReReadEcuModelNumberAsync(CancellationToken ct = default)
        => GetEcuModelNumberAsync(ct);

    /// <summary>
    /// Tells the programmer to drop the current line and start clean for the next operation.
    /// </summary>
    Task ResetConnectionAsync(CancellationToken ct = default);

    /// <summary>
    /// True when <paramref name="comPort"/> responds as a programmer.
    /// </summary>
    Task<bool> ProbeIsProgrammerAsync(string comPort, CancellationToken ct = default);
}

/// <summary>
/// Firmware version snapshot read by <see cref="IEcuInterface.GetProgrammerVersionsAsync"/>.
/// A region that didn't respond reads as null.
/// </summary>
public record ProgrammerVersionInfo(string? BootVersion, string? LoaderVersion, string? AppVersion);
