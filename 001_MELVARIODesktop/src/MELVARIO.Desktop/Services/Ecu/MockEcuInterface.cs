namespace MELVARIO.Desktop.Services.Ecu;

using System.IO;
using Microsoft.Extensions.Configuration;
using MELVARIO.Domain.Interfaces;
using MELVARIO.Domain.Models;
using MELVARIO.Shared.Ecu;

public sealed partial class MockEcuInterface : IEcuInterface, IDevEcuSimulator
{
    private readonly object _lock = new();
    private readonly IEcuModelProtocolCatalogue? _catalogue;

    // The meta block the erased-chip check reads (the same place BinManipulator reads the model from).
    private const int MetaBlockStart = 261888;
    private const int MetaBlockLength = 120;
    /// <summary>
    /// This is 261888 + 120 = 262008. Any bin shorter than that skips the erased-chip check.
    /// </summary>
    private const int MetaBlockEnd = MetaBlockStart + MetaBlockLength;

    // What a staged read-back fault throws, as a dead K-line would.
    internal const string StagedReadFaultMessage = "Read-back failed: the ECU stopped answering (staged: Verify Read Fault)";

    /// <summary>The next image write erases the chip and then fails (dev simulator).</summary>
    public bool FailWriteAfterErase { get; set; }

    /// <summary>Identification answers without a model (dev simulator).</summary>
    public bool SilenceIdentify { get; set; }

    // Staged flash flow: the mock follows the erase -> write -> read-back verify sequence like a real device.
    private readonly IEcuFlashStateService? _flashState; // nullable: can be null when constructed manually in tests
    private readonly string _fallbackModel;
    private readonly string _fallbackSerial;
    private readonly string _firmwareVersion;
    private DevVerifyFailure _verifyFailure = DevVerifyFailure.None;
    private int _verifyCount; // verifies seen since the failure mode was last armed
    private DevVerifyReadFault _verifyReadFault = DevVerifyReadFault.None;

    private bool _wroteThisOperation;
    // Whether the bench held an erased chip when the last write started. Stamped by WriteBinAsync
    // from the bench bytes it observes before programming.
    public bool LastWriteStartedOnErasedChip { get; private set; }

    // The bench ECU — mutable, like a real device's flash and unlike config. Every read-like op/probe
    // answers from this. Persisted across app restarts in a small bin under %LocalAppData%\NCDS\dev
    // unless MockEcu:BenchPath names another file.
    private byte[]? _benchBin;
    private readonly string _benchPath;

    public MockEcuInterface(
        IConfiguration config,
        IEcuFlashStateService? flashState = null, // nullable: can be null when constructed manually in tests
        IEcuModelProtocolCatalogue? catalogue = null)
    {
        this._catalogue = catalogue;
        this._flashState = flashState;
        if (flashState is not null)
        {
            flashState.StateChanged += this.OnFlashStateChanged;
        }

        this._fallbackModel = config["MockEcu:EcuModelNumber"] ?? "6CB8591A12";
        this._fallbackSerial = config["MockEcu:Serial"] ?? "HAD191";
        this._firmwareVersion = config["MockEcu:FirmwareVersion"] ?? "V1.0.0";
        string? benchPath = config["MockEcu:BenchPath"];
        // An empty setting falls back to the default path, the same as a missing one.
        this._benchPath = !string.IsNullOrEmpty(benchPath)
            ? benchPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELVARIO", "dev", "bench-ecu.bin");
        try
        {
            if (File.Exists(this._benchPath))
            {
                // An unreadable file leaves no bench, and reads then answer from a zero-filled
                // 512K placeholder.
                this._benchBin = File.ReadAllBytes(this._benchPath);
            }
        }
        catch { /* dev aid only — start without a bench */ }
    }

    /// <summary>
    /// The field is read once, so the null check and the length check see the same array.
    /// </summary>
    public bool HasBenchEcu { get { byte[]? b = _benchBin; return b is { Length: > 0 }; } }

    // Seed the bench ECU from already-loaded bytes. Persisted like a write, so the app can be
    // relaunched with the seeded specimen active.
    public void LoadBenchBin(byte[] bin)
    {
        // The bench is a copy, so the caller changing its array later does not alter the bench.
        this.SetBench((byte[])bin.Clone());
    }

    // Staged fault injection for the verify failure tests and the dev simulator's VerifyFailure combo:
    // Once = the first armed verify mismatches then clears; Always = every armed verify mismatches.
    // The mock read-back is otherwise byte-identical to what was written, so the recovery path can
    // only be exercised via this flag.
    public DevVerifyFailure VerifyFailure
    {
        get => this._verifyFailure;
        set
        {
            this._verifyFailure = value;
            // Re-arming resets the count, so setting Once again makes the next due verify
            // mismatch.
            _ = Interlocked.Exchange(ref this._verifyCount, 0);
        }
    }

    // Staged read-back fault injection for unit tests and the dev simulator page: the first N
    // due read-backs throw before returning bytes.
    private int _verifyReadCount;

    public DevVerifyReadFault VerifyReadFault
    {
        get => this._verifyReadFault;
        set
        {
            this._verifyReadFault = value;
            _ = Interlocked.Exchange(ref this._verifyReadCount, 0);
        }
    }

    private void ThrowIfStagedReadFault()
    {
        if (this._verifyReadFault == DevVerifyReadFault.None)
        {
            return;
        }

        // The fault value is the number of due read-backs that throw. With a value of 2, calls 1
        // and 2 throw and call 3 returns bytes. The counter keeps rising after that.
        if (Interlocked.Increment(ref this._verifyReadCount) <= (int)this._verifyReadFault)
        {
            throw new InvalidOperationException(StagedReadFaultMessage);
        }
    }

    // Last bin answered by a detection-shaped operation. Cleared whenever a write modifies the bench.
    private byte[]? _lastDetectionBin;

    // A flash operation becoming active re-arms the staged faults.
    private void OnFlashStateChanged(object? sender, EventArgs e)
    {
        if (this._flashState is { IsActive: true })
        {
            _ = Interlocked.Exchange(ref this._verifyCount, 0); // fresh operation: arm faults afresh
            _ = Interlocked.Exchange(ref this._verifyReadCount, 0);
            // Until the coming operation writes, its reads are not read-backs, so they neither
            // throw nor consume a fault count.
            this._wroteThisOperation = false; // expect a read-back verify for the coming operation
        }
    }

    private void SetBench(byte[] bin)
    {
        // The lock keeps the bench swap and the file write together, so concurrent SetBench calls
        // persist in the same order they were applied.
        lock (this._lock)
        {
            this._benchBin = bin;
            try
            {
                _ = Directory.CreateDirectory(Path.GetDirectoryName(this._benchPath)!);
                File.WriteAllBytes(this._benchPath, bin);
            }
            catch { /* dev aid only — the in-memory bench still works */ }
        }
    }

    // The bench, or a zero-filled 512K placeholder when nothing's loaded.
    private byte[] Bench()
        => this._benchBin ?? new byte[512 * 1024];

    // What a detection-shaped op answers from the bench. No bench => the configured fallback identity.
    private string CurrentModel() => this._benchBin is { } b ? BinManipulator.ReadModelNumber(b) : this._fallbackModel;
    /// <summary>
    /// The configured serial is used when the bench yields none.
    /// </summary>
    private string CurrentSerial() => this._benchBin is { } b ? (BinManipulator.ReadSerial(b) ?? this._fallbackSerial) : this._fallbackSerial;

    // The model the mock reports in the ECU ident. No bench => configured fallback.
    private string DiagnosticModel()
        => this._benchBin is { } b ? BinManipulator.ReadModelNumberForDiagnostics(b) : this._fallbackModel;

    public Task<string> GetEcuModelNumberAsync(CancellationToken ct = default) => Task.FromResult(this.CurrentModel());

    // Region map for the model's base, or null when there is no catalogue, no model or no known base.
    // Any catalogue failure other than cancellation is treated as "no base this pass", so a transient
    // read of the catalogue file never fails detection outright.
    private async Task<BinRegionMap?> RegionMapForAsync(string model, int binLength, CancellationToken ct)
    {
        if (this._catalogue is null || string.IsNullOrEmpty(model))
        {
            return null;
        }

        int? melvarioBaseId;
        try
        {
            melvarioBaseId = await this._catalogue.MelvarioBaseIdForAsync(model, ct);
            // A model with no base id gives no region map, the same as having no catalogue.
            return melvarioBaseId is { } id ? BinRegionMap.FromMelvarioBaseId(id, binLength) : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled detection is not reported as an empty one.
            throw;
        }
        catch
        {
            // Fail as detection-empty, never as a detection FAILURE — the same answer the unbuilt-model case gives.
            return null;
        }
    }

    public async Task<EcuDetectionRead> ReadForDetectionAsync(
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        ProtocolProfile? hint = null)
    {
        progress?.Report(100);
        byte[] bin = this.Bench();
        // This holds the bench array itself, or a fresh zero placeholder. SetBench swaps in a new
        // array rather than mutating this one, so the held bytes stay as detected.
        this._lastDetectionBin = bin;
        BinRegionMap? regionMap = await this.RegionMapForAsync(this.CurrentModel(), bin.Length, ct);

        // Detection on the mock never reports an error or no response.
        return new EcuDetectionRead(
            this.CurrentModel(),
            this.CurrentSerial(),
            BinManipulator.GetLicenceKeyHex(bin, regionMap),
            BinManipulator.GetAlnovexKeyHex(bin, regionMap),
            BinManipulator.GetTuneIdHex(bin, regionMap),
            BinManipulator.GetAuditBlockHex(bin, regionMap),
            BinSizeBytes: bin.Length,
            // Erased-chip check on the meta block, guarded so a short bench never reads out of bounds.
            ChipErased: bin.Length >= MetaBlockEnd
                && ErasedChipSignature.Matches(bin.AsSpan(MetaBlockStart, MetaBlockLength)),
            Error: null,
            NoResponse: false);
    }

    // The raw bin ReadForDetectionAsync last answered with; null after a write.
    public byte[]? TryGetLastDetectionBin() => this._lastDetectionBin;

    // Reads the bench back. Staged faults (settable via the dev simulator page): a read fault throws
    // before any bytes are returned, and a verify fault flips the middle byte of the returned copy.
    public Task<byte[]> ReadBinAsync(IProgress<int>? progress, CancellationToken ct = default)
    {
        // A read fault is raised before the snapshot is taken, so no bytes are returned.
        if (this.StagedReadBackDue())
        {
            this.ThrowIfStagedReadFault();
        }

        progress?.Report(100);
        // The read-back is a copy, so the flipped byte and any caller edits never reach the bench.
        byte[] snapshot = (byte[])this.Bench().Clone();
        // StagedReadBackDue is re-checked so a verify count is consumed only for a due read-back.
        // The length guard keeps the index valid. For a 512K bench, byte 262144 is flipped, so
        // 0x12 reads back as 0xED.
        if (this.StagedReadBackDue() && this.StageVerifyFailureNow() && snapshot.Length is not 0)
        {
            int at = snapshot.Length / 2;
            snapshot[at] ^= 0xFF;
        }

        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// With no flash-state service (tests), every read-back is due. Otherwise one is due only
    /// inside an active operation that has already written.
    /// </summary>
    private bool StagedReadBackDue()
        => this._flashState is null || (this._flashState.IsActive && this._wroteThisOperation);

    private bool StageVerifyFailureNow()
    {
        // Each due verify consumes one count of an armed fault.
        if (this._verifyFailure == DevVerifyFailure.None)
        {
            return false;
        }

        int n = Interlocked.Increment(ref this._verifyCount);
        return this._verifyFailure switch
        {
            DevVerifyFailure.Once => n == 1,
            DevVerifyFailure.Always => true,
            _ => false,
        };
    }

    public Task WriteBinAsync(byte[] bin, IProgress<int> progress, CancellationToken ct)
    {
        progress.Report(0);
        // This is set before the staged-failure branch, so a read-back after a failed write is
        // still due.
        this._wroteThisOperation = true; // next verify is this operation's read-back
        this._lastDetectionBin = null;   // the bench no longer matches the detection snapshot
        byte[]? before = this._benchBin;
        // This reads the bench before it is replaced. A missing bench, or one shorter than
        // MetaBlockEnd, counts as not erased.
        this.LastWriteStartedOnErasedChip = before is not null && before.Length >= MetaBlockEnd
            && ErasedChipSignature.Matches(before.AsSpan(MetaBlockStart, MetaBlockLength));
        if (this.FailWriteAfterErase)
        {
            // A staged failure leaves the chip erased to 0xFF everywhere and then throws.
            this.FailWriteAfterErase = false;
            // The erased image takes the length of the image being written, not the previous
            // bench.
            var partial = new byte[bin.Length];
            Array.Fill(partial, (byte)0xFF);
            this.SetBench(partial);
            progress.Report(50);
            throw new InvalidOperationException("512K write failed: bank 2 pkt 41 send failed (staged: Fail Write AFTER Erase)");
        }

        this.SetBench((byte[])bin.Clone());
        progress.Report(100);
        return Task.CompletedTask;
    }

    // Read-back verify: passes unless a staged read or verify fault is due. A verify fault throws
    // EcuVerifyFailedException for the middle byte of the expected image.
    public Task VerifyBinAsync(byte[] expected, IReadOnlyList<(int Offset, int Length)>? ignoreRanges, IProgress<int> progress, CancellationToken ct)
    {
        if (this.StagedReadBackDue())
        {
            this.ThrowIfStagedReadFault();
        }

        // ReadBinAsync and VerifyBinAsync share _verifyCount, so with Once only whichever due
        // read-back comes first in the operation mismatches.
        if (this.StagedReadBackDue() && this.StageVerifyFailureNow() && expected.Length is not 0)
        {
            int at = expected.Length / 2;
            // This reports the offset, the expected byte and the flipped byte. For an expected
            // 0x3C at 262144, the reported actual byte is 0xC3.
            throw new EcuVerifyFailedException((uint)at, expected[at], (byte)(expected[at] ^ 0xFF));
        }

        // Progress is checked for null here, while WriteBinAsync calls it unguarded.
        if (progress is not null)
        {
            progress.Report(100);
        }

        return Task.CompletedTask;
    }

    // Healthy bench/programmer feel: 12.8 V battery; BT radio idle.
    public Task<int> GetVoltageMillivoltsAsync(CancellationToken ct = default) => Task.FromResult(12800);
    public Task<bool> IsBluetoothActiveAsync(CancellationToken ct = default) => Task.FromResult(false);

    // The configured programmer firmware version.
    public Task<string> GetProgrammerFirmwareVersionAsync(CancellationToken ct = default)
        => Task.FromResult(this._firmwareVersion);

    // Fixed comms/system versions plus the configured firmware version.
    public Task<ProgrammerVersionInfo> GetProgrammerVersionsAsync(CancellationToken ct = default)
        => Task.FromResult(new ProgrammerVersionInfo(
            BootVersion: "V01.00.00",
            LoaderVersion: "V02.01.00",
            AppVersion: this._firmwareVersion));

    // Ident from the bench serial with fixed build values; SilenceIdentify withholds the model.
    public Task<EcuIdentInfo> GetEcuIdentAsync(CancellationToken ct = default)
        => Task.FromResult(new EcuIdentInfo(this.CurrentSerial(), 0x8, 41, this.SilenceIdentify ? null : this.DiagnosticModel()));

    // Probes are instant on the mock and always answer as a programmer.
    public Task<bool> ProbeIsProgrammerAsync(string comPort, CancellationToken ct = default) => Task.FromResult(true);

    // Nothing to reset on the mock.
    public Task ResetConnectionAsync(CancellationToken ct = default) => Task.CompletedTask;

    // Streams 10 progress updates 200 ms apart (~2 s total) so the firmware progress UI renders correctly.
    public async Task UpdateFirmwareAsync(FirmwareImage image, IProgress<int> progress, CancellationToken ct = default)
    {
        for (int i = 1; i <= 10; ++i)
        {
            // Cancellation is checked before each step, and Task.Delay also observes ct, so a
            // cancel ends the loop within one 200 ms step. Reports run 10, 20, … 100.
            ct.ThrowIfCancellationRequested();
            await Task.Delay(200, ct);
            progress?.Report(i * 10);
        }
    }
}
