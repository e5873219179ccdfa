using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Ecu.Programmer;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Domain.Interfaces;
using MELVARIO.Domain.Models;
using MELVARIO.Domain.Services;
using MELVARIO.Shared.Ecu;
using DiagProtocol;

namespace MELVARIO.Desktop.Services.Ecu
{
    /// <summary>
    /// IEcuInterface backed by the DiagProtocol UT_* programmer stack.
    /// </summary>
    public sealed class DllEcuInterface : IEcuInterface, IModelScanConfigurable, IProtocolSweepConfigurable, IDisposable
    {
        private readonly string _comPortName;
        private readonly ILogger<DllEcuInterface> _logger;

        // 1 = 512K detected, 2 = 1280K detected, null = not yet detected.
        private const int Protocol512K = 1;
        private const int Protocol1280K = 2;
        /// <summary>
        /// Null until a detection succeeds, and reset to null whenever the session or caches are
        /// dropped.
        /// </summary>
        private int? _detectedProtocolNumber;

        // The order the detection sweep walks when the hinted try misses.
        // Null means the default order; SetProbeOrder can pin it down.
        private IReadOnlyList<ProtocolProfile>? _probeOrder;

        // 1280K: the 6-byte HAK key from the end of the meta block,
        // passed to the write so it can perform the protocol's
        // authentication step.
        private byte[]? _writeHak1280K;
        private bool _chipErased;
        private bool _lastWriteStartedOnErasedChip;

        /// <summary>
        /// Whether the last WriteBinAsync programmed a blank chip (the ECU
        /// serial region was erased / all-0xFF at detection).
        /// </summary>
        public bool LastWriteStartedOnErasedChip => _lastWriteStartedOnErasedChip;

        // Cached at detection time so later calls don't re-read the ECU.
        private string? _cachedModelNumber;
        private byte[]? _lastDetect1280Block;
        private string? _lastSweepError;
        private bool _lastSweepNoEcu;
        private string? _cachedSerial;
        private string? _cachedLicenceKeyHex;
        private string? _cachedAlnovexKeyHex;
        private string? _cachedTuneIdHex;
        private string? _cachedAuditBlockHex;
        /// <summary>
        /// 0 means unknown. Detection sets 524288 or 1310720.
        /// </summary>
        private int _cachedBinSize;

        // BIN body returned by TryGetLastDetectionBin; cleared whenever the
        // connection is reset or a write begins.
        private byte[]? _cachedFullBin;

        // COM port that most recently responded to a UCommsMsg call -
        // remembered so the LOADER phase after a hot-boot can reconnect to
        // the same adapter without a full port scan.
        private string? _lastConnectedPort;

        // Programmer AES key; placeholder value, set to the real key.
        private static readonly byte[] AesKey = new byte[16];

        // 512K K-line pin.
        private const ushort DefaultPin = 61680;

        /// <summary>
        /// A sweep outcome, and whether an ECU actually answered on that
        /// protocol.
        /// </summary>
        private readonly record struct ProtocolAttempt(string Error, bool EcuAnswered);
        private readonly IProgrammerDisplay? _display;
        private readonly IEcuModelProtocolCatalogue? _catalogue;
        private const int MetaBlockBaseAddress = 0x3FF00;

        /// <summary>
        /// Optional client-side overrides for the model-number scanner.
        /// Null means no overrides.
        /// </summary>
        private ModelScanOptions? _scanOptions;

        /// <summary>
        /// Both read false while no protocol is detected.
        /// </summary>
        private bool Is512K => _detectedProtocolNumber == Protocol512K;
        private bool Is1280K => _detectedProtocolNumber == Protocol1280K;

        /// <summary>Applies (or clears) the loaded protocol library's file-probe sweep order.</summary>
        public void SetProbeOrder(IReadOnlyList<ProtocolProfile>? profiles)
            => _probeOrder = profiles is { Count: > 0 } ? profiles : null;


        /// <summary>
        /// One permit, so every programmer exchange in this class runs one at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);  // Prevents concurrent access from background autoconnect

        public DllEcuInterface(
            IConfiguration config,
            ILogger<DllEcuInterface> logger,
            IEcuModelProtocolCatalogue? catalogue = null,
            IProgrammerDisplay? display = null)
        {
            // A missing or blank setting makes EnsureOpen scan every COM port.
            _comPortName = config["Programmer:ComPortName"];
            _logger = logger;
            _catalogue = catalogue;
            _display = display;
        }

        /// <summary>
        /// The regions inside this ECU's own BIN, per its catalogue row's
        /// MELVARIO Base ID; null when the model has no catalogue row.
        /// </summary>
        private async Task<BinRegionMap?> RegionMapForAsync(string? model, int binLength, CancellationToken ct)
        {
            if (_catalogue == null || string.IsNullOrEmpty(model)) return null;
            try
            {
                var melvarioBaseId = await _catalogue.MelvarioBaseIdForAsync(model, ct);
                return melvarioBaseId is int id ? BinRegionMap.FromMelvarioBaseId(id, binLength) : null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The caller treats a missing map as "use the conventional
                // layout for this length".
                _logger.LogDebug(ex, "MELVARIO Base ID lookup failed for {Model}; using the conventional layout", model);
                return null;
            }
        }

        public async Task<string?> GetEcuModelNumberAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                return await DetectEcuTypeAndGetModelAsync(ct);
            }
            finally { _lock.Release(); }
        }

        public async Task<string?> ReReadEcuModelNumberAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                // Both must be cleared. DetectEcuTypeAndGetModelAsync returns the cached model
                // whenever a protocol number is set. The other identity caches are left as they
                // were.
                _detectedProtocolNumber = null;
                _cachedModelNumber = null;
                return await DetectEcuTypeAndGetModelAsync(ct);
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Detects the ECU and returns its model, serial and identity
        /// regions.
        /// </summary>
        public async Task<EcuDetectionRead> ReadForDetectionAsync(IProgress<int>? progress = null, CancellationToken ct = default, ProtocolProfile? hint = null)
        {
            await _lock.WaitAsync(ct);
            try
            {
                // This drops every cache first, so detection re-reads the ECU instead of returning
                // the model cached by an earlier call.
                ResetConnection();
                await EnsureOpenAsync(ct);
                var model = await DetectEcuTypeAndGetModelAsync(ct, progress, hint);

                // The second attempt runs without progress or hint, so it walks the plain sweep
                // order.
                if (_detectedProtocolNumber is null)
                {
                    _logger.LogDebug("No ECU on first attempt; resetting and retrying once");
                    ResetConnection();
                    await EnsureOpenAsync(ct);
                    model = await DetectEcuTypeAndGetModelAsync(ct);
                }

                // This reports the sweep's summary and whether any ECU answered at all, so callers
                // can tell an empty bus from a failed handshake.
                if (_detectedProtocolNumber is null)
                    return new EcuDetectionRead(null, null, null, null, null, null, 0, false, _lastSweepError ?? "No ECU responded.", _lastSweepNoEcu);

                // 1280K reads the sections holding the Key, TuneId, Audit
                // and Alnovex regions; 512K already has them cached from
                // detection itself.
                if (_cachedLicenceKeyHex is null && Is1280K)
                {
                    // Region offsets come from the ECU's own MELVARIO Base ID
                    // (its catalogue row), else the conventional layout.
                    var map = await RegionMapForAsync(model, 1310720, ct) ?? BinRegionMap.ForBinLength(1310720);
                    (int, int)[] regions =
                    [
                        (map.Key, 16),
                        (map.TuneId, 8),
                        (map.Audit, 64),
                        (map.Alnovex, 16),
                    ];
                    SectionReads reads = default;
                    reads.sections = new Dictionary<uint, byte[]>();
                    // The detection read already covers the meta section.
                    if (_lastDetect1280Block is { } model1280) reads.sections[0x3F000u] = model1280;
                    var proto1280 = New1280K("detect-regions");
                    foreach (uint sectionStart in AlignedSectionPlan.SectionsNeeded(regions, reads.sections.Keys))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Sections are read as whole 0x1000-byte aligned blocks. A short or
                        // undecrypted result fails the whole identity read.
                        var read = await proto1280.ReadCustomAsync(sectionStart, 0x1000, null, DefaultPin, ct);
                        if (!read.Success || read.Decrypted == null || read.Decrypted.Length < 0x1000)
                        {
                            // Supersede a cancellation the library collapsed into a
                            // plain failure.
                            ct.ThrowIfCancellationRequested();
                            throw new InvalidOperationException(
                                $"1280K identity-section read at 0x{sectionStart:X} failed: {read.Error}");
                        }
                        reads.sections[sectionStart] = read.Decrypted;
                    }
                    _cachedLicenceKeyHex = BinManipulator.IdentityRegionHex(RegionBytes(map.Key, 16, ref reads), true);
                    _cachedAlnovexKeyHex = BinManipulator.IdentityRegionHex(RegionBytes(map.Alnovex, 16, ref reads), true);
                    _cachedTuneIdHex = BinManipulator.IdentityRegionHex(RegionBytes(map.TuneId, 8, ref reads), false);
                    _cachedAuditBlockHex = BinManipulator.IdentityRegionHex(RegionBytes(map.Audit, 64, ref reads), false);
                    // This only fills the size when detection left it at 0 (unknown).
                    if (_cachedBinSize == 0) _cachedBinSize = (int)U_ECU_1280K_Protocol.TotalBytes;
                }

                progress?.Report(100);
                if (_chipErased)
                    _logger.LogWarning("ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.");
                return new EcuDetectionRead(model, _cachedSerial, _cachedLicenceKeyHex, _cachedAlnovexKeyHex, _cachedTuneIdHex, _cachedAuditBlockHex, _cachedBinSize, _chipErased, null, false);
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// The cached BIN body, or null when nothing's been cached.
        /// </summary>
        public byte[]? TryGetLastDetectionBin() => _cachedFullBin;

        public async Task<byte[]> ReadBinAsync(IProgress<int> progress, CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                if (_detectedProtocolNumber is null)
                {
                    await DetectEcuTypeAndGetModelAsync(ct);
                    if (_detectedProtocolNumber is null)
                        throw new InvalidOperationException("Failed to detect ECU type.");
                }

                // Widened to long so bytes × 100 cannot overflow int. For example, 655360 of
                // 1310720 bytes reports 50.
                int totalBytes = Is512K ? 512 * 1024 : 1310720;
                var sub = progress == null ? null :
                    new Progress<int>(bytes => progress.Report((int)((long)bytes * 100 / totalBytes)));

                if (Is512K) return await ReadBin512KAsync(sub, ct);
                return await ReadBin1280KAsync(sub, ct);
            }
            finally { _lock.Release(); }
        }

        public async Task WriteBinAsync(byte[] bin, IProgress<int> progress, CancellationToken ct)
        {
            await _lock.WaitAsync(ct);
            try
            {
                // The cached image describes the old chip contents; once a
                // write begins it must not be served.
                _cachedFullBin = null;
                // Cleared before any await, so a write that fails before detection reports false.
                _lastWriteStartedOnErasedChip = false;
                await EnsureOpenAsync(ct);

                if (_detectedProtocolNumber is null)
                {
                    await DetectEcuTypeAndGetModelAsync(ct);
                    if (_detectedProtocolNumber is null)
                        throw new InvalidOperationException("Failed to detect ECU type.");
                }

                // A cancelled write propagates instead of being treated as
                // success.
                if (Is512K)
                {
                    var proto = New512K("write");
                    // The first band of write progress is scaled by 40/100, so s = 100 reports 40,
                    // which is where the byte-count band below starts.
                    proto.WriteProgress += s => progress.Report((s * 40) / 100);
                    // Bytes fill 40..100. For example, 262144 of a 524288-byte BIN reports 40 + 30
                    // = 70. The long cast keeps bytes × 60 from overflowing int.
                    var sub = new Progress<int>(bytes => progress.Report(40 + (int)((long)bytes * 60 / bin.Length)));
                    var result = await proto.WriteFullAsync(bin, sub, DefaultPin, ct);
                    // This is recorded before the success check, so a failed write still reports
                    // whether it started on an erased chip.
                    _lastWriteStartedOnErasedChip = result.EcuReadsErased;
                    if (!result.Success)
                    {
                        // A cancellation must read as cancellation.
                        ct.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("512K write failed: " + result.Error);
                    }
                }
                else
                {
                    var sub = new Progress<int>(bytes => progress.Report((int)((long)bytes * 100 / bin.Length)));
                    var proto1280 = New1280K("write");
                    // The key comes from the last detection or full read. It is null after any
                    // reset without one since, and then the flag stays false.
                    _lastWriteStartedOnErasedChip = _writeHak1280K is { } hak
                        && ErasedChipSignature.Matches(hak);
                    if (_lastWriteStartedOnErasedChip)
                        _logger.LogWarning(
                            "ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.");
                    var result = await proto1280.WriteFullAsync(bin, sub, DefaultPin, _writeHak1280K, ct);
                    if (!result.Success)
                    {
                        ct.ThrowIfCancellationRequested();  // see the 512K branch above
                        throw new InvalidOperationException("1280K write failed: " + result.Error);
                    }
                }

                // A successful write changes the chip, so every detection cache and the session
                // are dropped. The next operation reopens the session and detects again.
                ResetConnection();
            }
            catch
            {
                // A failed or cancelled write leaves the chip state unknown, so it resets in the
                // same way before rethrowing.
                ResetConnection();
                throw;
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Opens and handshakes a fresh programmer session without running
        /// an ECU-detect or read/write/verify op. Drops any session and
        /// detection caches first.
        /// </summary>
        public async Task ResetConnectionAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                ResetConnection();
                await EnsureOpenAsync(ct);
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// This clears every per-ECU cache and swaps in UT_Default so IsOpen() reads false and the
        /// next EnsureOpen scans again. _lastConnectedPort, the probe order and scan options
        /// survive.
        /// </summary>
        private void ResetConnection()
        {
            _detectedProtocolNumber = null;
            _writeHak1280K = null;
            _cachedModelNumber = null;
            _cachedSerial = null;
            _cachedLicenceKeyHex = null;
            _cachedAlnovexKeyHex = null;
            _chipErased = false;
            _cachedTuneIdHex = null;
            _cachedAuditBlockHex = null;
            _cachedBinSize = 0;
            _cachedFullBin = null;
            _lastDetect1280Block = null;
            try
            {
                // A failing Close is ignored so the reset always finishes and the placeholder is
                // always installed.
                ProgrammerComms.Protocol.Close();
            }
            catch { }
            ProgrammerComms.Protocol = new UT_Default();
        }

        public async Task VerifyBinAsync(byte[] expected, IReadOnlyList<(int Offset, int Length)>? ignoreRanges, IProgress<int>? progress, CancellationToken ct)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                if (_detectedProtocolNumber is null)
                {
                    await DetectEcuTypeAndGetModelAsync(ct);
                    if (_detectedProtocolNumber is null)
                        throw new InvalidOperationException("Failed to detect ECU type for verify.");
                }

                // Progress is a percentage of the expected image length. A null progress reports
                // nothing.
                var sub = new Progress<int>(bytes => progress?.Report((int)((long)bytes * 100 / expected.Length)));

                if (Is512K)
                {
                    var result = await New512K("verify").VerifyFullAsync(expected, ignoreRanges, sub, DefaultPin, ct);
                    // Mismatch is checked before Success so a compare failure reports its address
                    // and both bytes instead of a generic error.
                    if (result.Mismatch)
                        throw new EcuVerifyFailedException(result.MismatchAddress, result.ExpectedByte, result.ActualByte);
                    if (!result.Success)
                    {
                        ct.ThrowIfCancellationRequested();  // stopped run → cancelled, not failed
                        throw new InvalidOperationException("512K verify failed: " + result.Error);
                    }
                }
                else
                {
                    var result = await New1280K("verify").VerifyFullAsync(expected, ignoreRanges, sub, DefaultPin, ct);
                    if (result.Mismatch)
                        throw new EcuVerifyFailedException(result.MismatchAddress, result.ExpectedByte, result.ActualByte);
                    if (!result.Success)
                    {
                        ct.ThrowIfCancellationRequested();  // stopped run → cancelled, not failed
                        throw new InvalidOperationException("1280K verify failed: " + result.Error);
                    }
                }
            }
            finally { _lock.Release(); }
        }

        // ─── Programmer board status ───

        /// <summary>
        /// Runs an exchange of another service (the RC reset) on the open programmer line under
        /// the same lock as every exchange here, so the voltage poll's frames cannot interleave with it.
        /// </summary>
        internal async Task<T> RunExclusiveAsync<T>(Func<Task<T>> exchange, CancellationToken ct)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                return await exchange();
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// The programmer's own supply-rail reading in millivolts. Waits at
        /// most 300 ms for the lock: a busy channel means "skip this poll"
        /// and throws ProtocolBusyException.
        /// </summary>
        public async Task<int> GetVoltageMillivoltsAsync(CancellationToken ct = default)
        {
            // Only this poll and PowerDownVppAsync use a timed wait. Every other entry point waits
            // without limit.
            if (!await _lock.WaitAsync(TimeSpan.FromMilliseconds(300), ct))
                throw new ProtocolBusyException("Protocol busy — voltage read skipped.");
            try
            {
                await EnsureOpenAsync(ct);
                return await Task.Run(() =>
                {
                    if (!UCommsMsg.BoardStatusGet())
                        throw new InvalidOperationException("The programmer did not return its board status.");
                    return UCommsMsg.boardStatus.v_in_mV;
                }, ct);
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Drops the programmer's VPP to 0 V. Quick and non-blocking: waits
        /// 300 ms for a contended channel and then gives up.
        /// </summary>
        public async Task<bool> PowerDownVppAsync()
        {
            try
            {
                // A timed wait returning false means another operation holds the line. The catch
                // also turns a wait on an already-disposed lock into a plain false.
                if (!await _lock.WaitAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None))
                    return false; // channel busy — skip
            }
            catch
            {
                return false;
            }
            try
            {
                // With no session open there is nothing to switch off, which counts as success.
                if (!ProgrammerComms.Protocol.IsOpen()) return true; // no handler to leave high
                return await Task.Run(() =>
                {
                    if (UCommsMsg.VppSet(0)) return true;

                    _logger.LogDebug("VPP power-down - no response from the programmer");
                    return false;
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "VPP power-down failed (non-fatal)");
                return false;
            }
            finally { _lock.Release(); }
        }

        // ─── Bluetooth diag port ───

        /// <summary>
        /// True while the programmer's diag-port Bluetooth adapter is
        /// powered — the board status's DiagPortBLE_Is_Pwr_En bit.
        /// </summary>
        public async Task<bool> IsBluetoothActiveAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                return await Task.Run(() =>
                {
                    if (!UCommsMsg.BoardStatusGet())
                        throw new InvalidOperationException("The programmer did not return its board status.");
                    return UCommsMsg.boardStatus.DiagPortBLE_Is_Pwr_En != 0;
                }, ct);
            }
            finally { _lock.Release(); }
        }



        /// <summary>
        /// The programmer's application version, or null when it isn't
        /// knowable.
        /// </summary>
        public async Task<string?> GetProgrammerFirmwareVersionAsync(CancellationToken ct = default)
            => (await GetProgrammerVersionsAsync(ct)).AppVersion;

        /// <summary>
        /// The running application's name and version plus the region
        /// firmware versions from the NO_INIT block, resolved in one session.
        /// </summary>
        public async Task<ProgrammerVersionInfo> GetProgrammerVersionsAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);
                return await Task.Run(() =>
                {
                    UCommsMsg.VersionBlockGet();
                    var runningApp = UCommsMsg.versionBlock.ApplicationName;
                    var runningAppVersion = UCommsMsg.versionBlock.ApplicationVerStr;
                    string? progFw = null;
                    string? loaderFw = null;
                    if (UCommsMsg.NoInitBlockGet())
                    {
                        // Region 0 is read as the PROG firmware version and region 1 as the LOADER
                        // version.
                        progFw = FormatFwVersion(UCommsMsg.no_init_block.GetRegionFwVersion(0));
                        loaderFw = FormatFwVersion(UCommsMsg.no_init_block.GetRegionFwVersion(1));
                    }
                    var resolved = ProgrammerVersionResolver.Resolve(
                        runningApp, runningAppVersion, progFw, loaderFw);
                    if (resolved.AppVersion == null)
                        _logger.LogInformation(
                            "Programmer application version is not knowable right now: the unit is running {Running}. "
                            + "Reporting nothing rather than the running firmware's version.",
                            string.IsNullOrWhiteSpace(runningApp) ? "?" : runningApp);
                    return resolved;
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogExpectedFailure(LogLevel.Debug, ex, "Could not read programmer versions");
                return new ProgrammerVersionInfo(null, null, null);
            }
            finally { _lock.Release(); }
        }

        private static string? FormatFwVersion(uint versionInt)
        {
            // A zero word means the region reports no version.
            if (versionInt == 0) return null;
            // The low three bytes are major, minor and sub, and the top byte is ignored. For
            // example, 0x00010203 formats as "V01.02.03".
            int major = (int)((versionInt >> 16) & 0xFF);
            int minor = (int)((versionInt >> 8) & 0xFF);
            int sub = (int)(versionInt & 0xFF);
            return $"V{major:D2}.{minor:D2}.{sub:D2}";
        }

        /// <summary>
        /// Flashes a firmware image to the connected programmer by hot-booting PROG into LOADER, erasing external flash, programming, and resetting.
        /// </summary>
        public async Task UpdateFirmwareAsync(FirmwareImage image, IProgress<int>? progress, CancellationToken ct = default)
        {
            // Held across the whole flash so an ECU operation can't replace
            // ProgrammerComms.Protocol while the programmer hops between
            // PROG and LOADER.
            await _lock.WaitAsync(ct);
            try
            {
            // The UCommsMsg calls block, so the whole flash runs on a pool thread while still
            // holding the lock taken above.
            await Task.Run(async () =>
            {
                var writeAddress = image.WriteAddress;
                var package = image.Data;
                EnsureOpen(ct);
                // The port the programmer was last found on, else the
                // configured one; null means scan every port.
                string? targetPort = _lastConnectedPort
                    ?? (!string.IsNullOrWhiteSpace(_comPortName) ? _comPortName : null);

                // Step 1: tell the connected PROG to hot-boot into LOADER,
                // with one retry.
                if (!UCommsMsg.SendBootCommand(UCommsMsg.BootCmd.ResetMicro, true))
                {
                    // The retry's result is not checked. The LOADER wait below is what confirms
                    // the hot-boot.
                    UCommsMsg.SendBootCommand(UCommsMsg.BootCmd.ResetMicro, true);
                }

                // The programmer is rebooting, so the PROG handle and all ECU caches are dropped
                // before looking for LOADER.
                ResetConnection();

                progress?.Report(5);

                // Give the USB port a moment to re-enumerate.
                await Task.Delay(200, ct);

                // Step 2: wait until the programmer presents as LOADER.
                var loaderDeadline = DateTime.UtcNow.AddSeconds(15);
                bool loaderFound = false;
                while (!loaderFound)
                {
                    ct.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow >= loaderDeadline)
                        throw new InvalidOperationException("Programmer did not enter loader mode within 15 seconds.");

                    // With no known port, every COM port is rescanned on each pass, since the
                    // device may re-enumerate under a new name.
                    IEnumerable<string> candidates = targetPort is null
                        ? SerialPort.GetPortNames()
                        : [targetPort];

                    foreach (var port in candidates)
                    {
                        var proto = BuildProtocol();
                        try
                        {
                            if (proto.Open(port))
                            {
                                ConfigureSerialPort(proto);
                                ProgrammerComms.Protocol = proto;
                                if (UCommsMsg.VersionBlockGet())
                                {
                                    var app = UCommsMsg.versionBlock.ApplicationName;
                                    // Only LOADER counts here. A unit still answering as PROG has
                                    // not hot-booted yet, so the loop keeps waiting.
                                    if (app is "LOADER" or "LOADER_D")
                                    {
                                        _logger.LogInformation("LOADER connected on {Port}", port);
                                        _lastConnectedPort = port;
                                        loaderFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogExpectedFailure(LogLevel.Debug, ex, "Port {Port} not ready for LOADER yet", port);
                        }
                        // A candidate that did not turn out to be LOADER is closed, and the global
                        // protocol is reset so a half-open handle is never left installed.
                        if (!loaderFound)
                        {
                            try { proto.Close(); } catch { }
                            ProgrammerComms.Protocol = new UT_Default();
                        }
                    }

                    if (!loaderFound)
                        await Task.Delay(100, ct);
                }

                progress?.Report(10);

                // Step 3: erase external flash and poll the boot status
                // until it reports done.
                if (!UCommsMsg.SendBootCommand(UCommsMsg.BootCmd.ClearApplCache, true))
                    throw new InvalidOperationException("Failed to send CLEAR_APPL_CACHE command to programmer.");

                var eraseDeadline = DateTime.UtcNow.AddSeconds(60);
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow >= eraseDeadline)
                        throw new InvalidOperationException("External flash erase timed out after 60 seconds.");
                    await Task.Delay(100, ct);
                    // A false return from ReadBootStatus, or done still false, just means poll
                    // again after another 100 ms.
                    if (UCommsMsg.ReadBootStatus(out var done, out var err) && done)
                    {
                        if (err != 0)
                            throw new InvalidOperationException($"CLEAR_APPL_CACHE failed (error 0x{err:X}).");
                        break;
                    }
                }

                progress?.Report(15);

                // Step 4: write the package in 256-byte blocks.
                var total = (uint)package.Length;
                uint written = 0;
                while (written < total)
                {
                    ct.ThrowIfCancellationRequested();
                    // The last block may be short. For example, a 1000-byte package goes out as
                    // 256, 256, 256 and 232 bytes.
                    uint thisBlock = Math.Min(0x100, total - written);

                    // Blocks that are all 0xFF are already blank after the
                    // erase, so they are skipped.
                    bool blockIsBlank = true;
                    for (uint i = 0; i < thisBlock; i++)
                    {
                        if (package[written + i] != 0xFF) { blockIsBlank = false; break; }
                    }
                    if (!blockIsBlank)
                    {
                        bool ok = false;
                        // Each non-blank block gets up to 10 attempts. Failing all of them aborts
                        // the update with the offset.
                        for (int attempt = 0; attempt < 10 && !ok; attempt++)
                        {
                            if (ProgrammerComms.Protocol.WriteData(ProgrammerComms.BusAddr, writeAddress + written, thisBlock, package, (int)written).Res)
                                ok = true;
                        }
                        if (!ok)
                            throw new InvalidOperationException($"Firmware write failed at offset 0x{written:X} after 10 retries.");
                    }

                    written += thisBlock;
                    // The write phase maps onto 15..65. For example, half the package written
                    // reports 15 + 25 = 40.
                    progress?.Report(15 + (int)((long)written * 50 / total));
                }

                // Step 5: ask LOADER to hot-boot back to PROG, with one retry.
                if (!UCommsMsg.SendBootCommand(UCommsMsg.BootCmd.ResetMicro, true))
                    UCommsMsg.SendBootCommand(UCommsMsg.BootCmd.ResetMicro, true);

                // Step 6: drop the LOADER protocol object so the next Open
                // attaches fresh.
                ResetConnection();

                progress?.Report(70);

                // The delay gives the port time to re-enumerate after the return to PROG.
                await Task.Delay(200, ct);

                // The return to PROG is allowed 180 s, against 15 s for entering LOADER.
                var finalDeadline = DateTime.UtcNow.AddSeconds(180);
                bool finalFound = false;
                while (!finalFound)
                {
                    ct.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow >= finalDeadline)
                        throw new InvalidOperationException("Programmer did not come back online within 180 seconds.");

                    IEnumerable<string> candidates = targetPort is null
                        ? SerialPort.GetPortNames()
                        : [targetPort];

                    foreach (var port in candidates)
                    {
                        var proto = BuildProtocol();
                        try
                        {
                            if (proto.Open(port))
                            {
                                ConfigureSerialPort(proto);
                                ProgrammerComms.Protocol = proto;
                                if (UCommsMsg.VersionBlockGet())
                                {
                                    var app = UCommsMsg.versionBlock.ApplicationName;
                                    // Either PROG or LOADER answering counts as the programmer
                                    // being back online.
                                    if (app is "PROG" or "PROG_D" or "LOADER" or "LOADER_D")
                                    {
                                        _logger.LogInformation(
                                            "Programmer back as {App} on {Port} after firmware update",
                                            app, port);
                                        _lastConnectedPort = port;
                                        finalFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogExpectedFailure(LogLevel.Debug, ex, "Port {Port} not ready yet (post-update wait)", port);
                        }
                        if (!finalFound)
                        {
                            try { proto.Close(); } catch { }
                            ProgrammerComms.Protocol = new UT_Default();
                        }
                    }
                    if (!finalFound)
                        await Task.Delay(100, ct);
                }

                progress?.Report(100);
                _logger.LogInformation("Firmware update complete - {Bytes} bytes written to programmer", package.Length);
            }, ct);
            }
            finally { _lock.Release(); }
        }

        // ─── Drivers ───

        private U_ECU_512K_Protocol New512K(string context)
        {
            var proto = new U_ECU_512K_Protocol();
            proto.Log += msg => _logger.LogDebug("[512K {Context}] {Msg}", context, msg);
            return proto;
        }

        private U_ECU_1280K_Protocol New1280K(string context)
        {
            var proto = new U_ECU_1280K_Protocol();
            proto.Log += msg => _logger.LogDebug("[1280K {Context}] {Msg}", context, msg);
            return proto;
        }

        private Task EnsureOpenAsync(CancellationToken ct) =>
            Task.Run(() => EnsureOpen(ct), ct);

        private void EnsureOpen(CancellationToken ct)
        {
            // An open session keeps its caches. Only when the session is gone are all detection
            // results cleared, since the next ECU may differ.
            if (ProgrammerComms.Protocol.IsOpen()) return;
            _detectedProtocolNumber = null;
            _writeHak1280K = null;
            _cachedModelNumber = null;
            _cachedSerial = null;
            _cachedLicenceKeyHex = null;
            _cachedAlnovexKeyHex = null;
            _chipErased = false;
            _cachedTuneIdHex = null;
            _cachedAuditBlockHex = null;
            _cachedBinSize = 0;
            _cachedFullBin = null;
            _lastDetect1280Block = null;

            // A configured port is the only one tried, with no fallback scan. With none
            // configured, every COM port is tried in turn.
            var ports = !string.IsNullOrWhiteSpace(_comPortName)
                ? new[] { _comPortName }
                : SerialPort.GetPortNames();

            foreach (var port in ports)
            {
                ct.ThrowIfCancellationRequested();
                var proto = BuildProtocol();
                try
                {
                    if (proto.Open(port))
                    {
                        ConfigureSerialPort(proto);
                        ProgrammerComms.Protocol = proto;
                        // Only a unit running PROG or PROG_D is accepted. A port that answers
                        // otherwise is closed and the scan moves on.
                        if (UCommsMsg.VersionBlockGet()
                            && (UCommsMsg.versionBlock.ApplicationName == "PROG"
                                || UCommsMsg.versionBlock.ApplicationName == "PROG_D"))
                        {
                            _logger.LogInformation("Programmer connected on {Port}", port);
                            _lastConnectedPort = port;
                            // A failure to refresh the display is logged and never fails the
                            // connect.
                            try { _display?.NotifyDisplayLost(); }
                            catch (Exception ex) { _logger.LogDebug(ex, "Display refresh after port open failed"); }
                            return;
                        }
                        proto.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogExpectedFailure(LogLevel.Debug, ex, "Skipping port {Port}", port);
                    try { proto.Close(); } catch { }
                }
            }

            // The placeholder is left installed so the next call scans again.
            ProgrammerComms.Protocol = new UT_Default();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(_comPortName)
                    ? "Programmer not found on any COM port."
                    : $"Programmer not found on configured port '{_comPortName}'.");
        }

        private static UT_Protocol_Basic BuildProtocol()
        {
            var proto = new UT_Protocol_Basic
            {
                phy = new UT_PHY_SerialPort(),
                dll = new UT_DLL_V2_3(),
                service = new UT_Service_32Bit()
            };
            proto.service.SetAESKey(AesKey);
            return proto;
        }

        /// <summary>230400 baud, 200 ms read timeout. A port that refuses 230400 keeps the rate it opened at.</summary>
        private void ConfigureSerialPort(UT_Protocol_Basic proto)
        {
            if (proto.phy is not UT_PHY_SerialPort ser)
                return;
            try
            {
                // Only a refused baud rate is tolerated here. Any other exception propagates to
                // the caller's port loop.
                ser.BaudRate = 230400;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                _logger.LogDebug(ex, "Port refused 230400 baud; it keeps the rate it opened at (a USB port ignores the figure)");
            }

            ser.SetTimeout(200, 1, 200, 1, 200);
        }

        /// <summary>Checks whether a programmer running PROG answers on the given port. The probe's handle is always closed afterwards.</summary>
        public async Task<bool> ProbeIsProgrammerAsync(string comPort, CancellationToken ct = default)
        {
            // A blank port name returns false without taking the lock.
            if (string.IsNullOrWhiteSpace(comPort)) return false;
            await _lock.WaitAsync(ct);
            try
            {
                return await Task.Run(() =>
                {
                    // While a session is open, no second handle is opened. The answer is whether
                    // that session's port is the one asked about, compared without case.
                    if (ProgrammerComms.Protocol.IsOpen())
                        return string.Equals(_lastConnectedPort, comPort, StringComparison.OrdinalIgnoreCase);
                    var top = BuildProtocol();
                    try
                    {
                        if (!top.Open(comPort)) return false;
                        ConfigureSerialPort(top);
                        ProgrammerComms.Protocol = top;
                        // Up to ProbeReadAttempts reads with ProbeReadPause between them. With the
                        // defaults that is 6 reads and 5 pauses, 750 ms of waiting in total.
                        for (int attempt = 1; ; attempt++)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (UCommsMsg.VersionBlockGet())
                            {
                                var app = UCommsMsg.versionBlock.ApplicationName;
                                _logger.LogDebug("Probe {Port}: answered {App} on read {Attempt}", comPort, app, attempt);
                                return app is "PROG" or "PROG_D";
                            }
                            if (attempt >= ProbeReadAttempts)
                            {
                                _logger.LogDebug("Probe {Port}: no version block in {Attempts} reads", comPort, attempt);
                                return false;
                            }
                            Thread.Sleep(ProbeReadPause);
                        }
                    }
                    finally
                    {
                        // Always closed, so the probe never leaves a handle
                        // open for the next user of the port.
                        try { ProgrammerComms.Protocol.Close(); } catch { }
                        // The probe always leaves the placeholder installed, so the next operation
                        // opens its own session through EnsureOpen.
                        ProgrammerComms.Protocol = new UT_Default();
                    }
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogExpectedFailure(LogLevel.Debug, ex, "Programmer probe failed on {Port}", comPort);
                return false;
            }
            finally { _lock.Release(); }
        }

        private async Task<string?> DetectEcuTypeAndGetModelAsync(CancellationToken ct, IProgress<int>? progress = null, ProtocolProfile? hint = null)
        {
            // Once a protocol is known, the cached model is returned as-is, including null, with
            // no bus traffic.
            if (_detectedProtocolNumber != null) return _cachedModelNumber;

            // The hint's protocol first, then the probe order (or the
            // default order).
            var order = SweepOrder(hint);
            _lastSweepError = null;
            _lastSweepNoEcu = false;

            if (hint?.ProtocolNumber is int hintedProtocol)
                _logger.LogInformation("Detection hint: catalogue protocol {Protocol}; trying it first, sweep order {Order}",
                    hintedProtocol, string.Join(", ", order));

            // Every protocol's failure reason, so a total miss reports all
            // of them.
            var errors = new Dictionary<int, ProtocolAttempt>();
            // A later attempt on the same protocol overwrites the earlier reason, so one reason is
            // kept per protocol.
            void RecordError(int n, ProtocolAttempt attempt) => errors[n] = attempt;

            foreach (int protocol in order)
            {
                ct.ThrowIfCancellationRequested();
                var found = protocol switch
                {
                    1 => await TryDetect512KAsync(ct, progress, err => RecordError(1, err)),
                    2 => await TryDetect1280KAsync(ct, err => RecordError(2, err)),
                    var missing => SkipUndrivenProtocol(missing),
                };
                if (found)
                    return _cachedModelNumber;
            }

            // No response is not the same as a response that failed the
            // handshake; callers need to tell which they have.
            _lastSweepNoEcu = errors.Count > 0 && errors.Values.All(e => !e.EcuAnswered);
            var summary = string.Join("; ", errors.Select(e => $"protocol {e.Key}: {e.Value.Error}"));
            _logger.LogWarning("No {Make} ECU responded. Attempts: {Errors}", MakeName(hint), summary);
            _lastSweepError = $"No {MakeName(hint)} ECU responded. Attempts: {summary}";
            return null;
        }

        /// <summary>
        /// A protocol in the sweep order that this client has no driver
        /// for — logged and skipped.
        /// </summary>
        private bool SkipUndrivenProtocol(int protocolNumber)
        {
            _logger.LogDebug("Protocol {Protocol} is in the sweep order but this client has no driver; skipping", protocolNumber);
            return false;
        }

        /// <summary>
        /// The hinted protocol first, then the probe order when one is set,
        /// else protocols 1 (512K) and 2 (1280K).
        /// </summary>
        private List<int> SweepOrder(ProtocolProfile? hint)
        {
            var order = new List<int>();
            // For example, a hint of 2 with no probe order gives [2, 1]. With a probe order,
            // protocols 1 and 2 are not appended, and profiles with no protocol number are
            // skipped.
            if (hint?.ProtocolNumber is int hintedProtocol)
                order.Add(hintedProtocol);
            if (_probeOrder != null)
            {
                foreach (var probed in _probeOrder)
                    if (probed.ProtocolNumber is int number && !order.Contains(number))
                        order.Add(number);
                return order;
            }
            foreach (int protocol in new[] { 1, 2 })
                if (!order.Contains(protocol))
                    order.Add(protocol);
            return order;
        }

        private static string MakeName(ProtocolProfile? hint) => hint?.ManufacturerName ?? "supported";

        private async Task<bool> TryDetect512KAsync(CancellationToken ct, IProgress<int>? progress, Action<ProtocolAttempt> onError)
        {
            var proto = New512K("detect");
            if (progress != null) proto.DetectProgress += p => progress.Report(p);

            // ReadDetectAsync reads the serial, MELVARIO and tail blocks; the
            // callback supplies the MELVARIO Base ID for the serial block's model.
            var detect = await proto.ReadDetectAsync(DefaultPin, ct,
                async (serialBlock, token) =>
                {
                    // A lookup failure falls back to the conventional layout.
                    try
                    {
                        var model = ParseModelFromBlock(serialBlock) ?? ExtractModelNumber(serialBlock);
                        if (_catalogue == null || string.IsNullOrEmpty(model)) return null;
                        // A negative or missing Base ID is passed back as null, which selects the
                        // conventional layout.
                        return await _catalogue.MelvarioBaseIdForAsync(model, token) is int id && id >= 0
                            ? (uint?)id : null;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception lookupException)
                    {
                        _logger.LogDebug(lookupException, "MELVARIO Base ID lookup failed mid-detect; using the conventional layout");
                        return null;
                    }
                });

            // PreludeOk is recorded as "ECU answered", so a failure after the prelude still counts
            // as a response rather than an empty bus.
            if (!detect.Success || detect.SerialBlock.Length < 256) { onError(new(detect.Error, detect.PreludeOk)); return false; }
            // An empty bus returns a block of a single byte repeated in all
            // 256 positions.
            if (NoEcuSignature.Matches(detect.SerialBlock))
            {
                onError(new($"the serial block read back as 256 × 0x{detect.SerialBlock[0]:X2} — nothing is driving the K-line", false));
                return false;
            }

            _detectedProtocolNumber = Protocol512K;
            _chipErased = ErasedChipSignature.Matches(detect.SerialBlock);
            // The marker scan comes first. The fixed ASCII field is used only when no marker is
            // found.
            _cachedModelNumber = ParseModelFromBlock(detect.SerialBlock) ?? ExtractModelNumber(detect.SerialBlock);
            _cachedSerial = ExtractSerial(detect.SerialBlock);

            // Identity regions come from the MELVARIO block when it was read,
            // else from the tail block.
            var melvarioBlock = detect.MelvarioBlock;
            if (melvarioBlock != null)
            {
                _cachedLicenceKeyHex = BinManipulator.LicenceKeyHexFromMelvarioBlock(melvarioBlock);
                _cachedTuneIdHex = BinManipulator.TuneIdHexFromMelvarioBlock(melvarioBlock);
                _cachedAuditBlockHex = BinManipulator.AuditBlockHexFromMelvarioBlock(melvarioBlock);
            }
            else
            {
                _cachedLicenceKeyHex = BinManipulator.LicenceKeyHexFromTail(detect.TailBlock);
                _cachedTuneIdHex = BinManipulator.TuneIdHexFromTail(detect.TailBlock);
                _cachedAuditBlockHex = BinManipulator.AuditBlockHexFromTail(detect.TailBlock);
            }
            // The Alnovex key always comes from the tail block, even when the MELVARIO block was
            // read.
            _cachedAlnovexKeyHex = BinManipulator.AlnovexKeyHexFromTail(detect.TailBlock);

            // 512 × 1024 = 524288 bytes.
            _cachedBinSize = 512 * 1024;
            _logger.LogInformation("Detected 512K ECU, model={Model}, serial={Serial}", _cachedModelNumber, _cachedSerial);
            return true;
        }

        private async Task<bool> TryDetect1280KAsync(CancellationToken ct, Action<ProtocolAttempt> onError)
        {
            // One aligned 4 KB read of the meta section; the meta block is
            // taken from the decrypted image.
            var read = await New1280K("detect").ReadCustomAsync(
                0x3F000u, 0x1000, null, DefaultPin, ct);

            if (!read.Success || read.Decrypted == null || read.Decrypted.Length < 0x1000)
            {
                onError(new(read.Error, read.PreludeOk));
                return false;
            }

            // The meta block at 0x3FF00 lies 0xF00 bytes into the 4 KB section that starts at
            // 0x3F000.
            var block = U_ECU_1280K_Protocol.MetaBlockFromAlignedRead(read.Decrypted);

            // An unanswered read decrypts to an all-one-byte block.
            if (NoEcuSignature.Matches(block))
            {
                onError(new($"the metadata block read back as 256 × 0x{block[0]:X2} — nothing is driving the K-line", false));
                return false;
            }

            // The whole decrypted section is kept so ReadForDetectionAsync can reuse it instead of
            // reading 0x3F000 again.
            _lastDetect1280Block = read.Decrypted;
            _detectedProtocolNumber = Protocol1280K;
            _cachedBinSize = 1310720;
            // The last 6 bytes of the 256-byte meta block, the same bytes ExtractSerial reads.
            // WriteBinAsync passes them to the write and also tests them for the erased-chip
            // signature.
            _writeHak1280K = block[250..256];
            // The erased-chip test covers the meta block's full 256 bytes.
            _chipErased = ErasedChipSignature.Matches(block.AsSpan(0, 256));
            _cachedModelNumber = ParseModelFromBlock(block) ?? ExtractModelNumber(block);
            _cachedSerial = ExtractSerial(block);

            _logger.LogInformation("Detected 1280K ECU, model={Model}, serial={Serial}", _cachedModelNumber, _cachedSerial);
            return true;
        }

        /// <summary>
        /// Scans the meta block for a model marker; logs when the marker
        /// was normalised.
        /// </summary>
        private string? ParseModelFromBlock(byte[] block)
        {
            // The meta block's base address is passed so the logged marker address reads as a chip
            // address.
            ModelScanResult? result = ModelMarkerScanner.Scan(block, MetaBlockBaseAddress, ScanOptions);
            if (result is null)
                return null;

            if (result.WasManipulated)
                _logger.LogInformation("Model marker at 0x{Addr:X6} read as \"{Raw}\", normalised to \"{Model}\"",
                    result.Address, result.RawMarker, result.ModelNumber);

            return result.ModelNumber;
        }

        private ModelScanOptions ScanOptions => _scanOptions ?? ModelScanOptions.Default;

        public void SetModelScanOptions(ModelScanOptions options) => _scanOptions = options;

        private static string? ExtractModelNumber(byte[] block)
        {
            // The field ends before offset 250 (0xFA), so a shorter block has nothing to scan.
            if (block.Length < 250) return null;

            // Fallback: the ASCII field at 0xE0..0xFA, skipping leading
            // 0xFF fill and ending at 0x00 or 0xFF.
            int start = 0xE0;
            while (start < 250 && block[start] == 0xFF) start++;
            int end = start;
            while (end < 250 && block[end] != 0x00 && block[end] != 0xFF) end++;
            // This happens when the field is all 0xFF, or when the first non-fill byte is 0x00.
            if (end <= start) return null;
            return Encoding.ASCII.GetString(block, start, end - start);
        }

        private async Task<byte[]> ReadBin512KAsync(IProgress<int>? progress, CancellationToken ct)
        {
            var result = await New512K("read").ReadFullAsync(progress, DefaultPin, ct);
            if (!result.Success)
                throw new InvalidOperationException("512K read failed: " + result.Error);
            return result.Data;
        }

        /// <summary>
        /// Full 1280K read; also refreshes the HAK key and erased-chip flag
        /// from the end of the meta block.
        /// </summary>
        private async Task<byte[]> ReadBin1280KAsync(IProgress<int>? progress, CancellationToken ct)
        {
            var result = await New1280K("read").ReadFullAsync(progress, DefaultPin, ct);
            if (!result.Success)
                throw new InvalidOperationException("1280K read failed: " + result.Error);

            // HAK check, 1280K — the block ends at offset 0x3FFFF.
            if (result.Decrypted.Length > 0x3FF00 + 0xFF)
            {
                // Bytes 0x3FFFA..0x3FFFF are the last 6 bytes of the meta block at 0x3FF00
                // (0x3FF00 + 250 = 0x3FFFA). These are the same bytes detection takes as
                // block[250..256], so the HAK key matches whichever read set it last.
                _writeHak1280K = result.Decrypted[0x3FFFA..0x40000];
                if (ErasedChipSignature.Matches(_writeHak1280K))
                {
                    _chipErased = true;
                    _logger.LogWarning("ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.");
                }
            }

            return result.Decrypted;
        }

        // ─── YDIS identify ───

        public async Task<EcuIdentInfo> GetEcuIdentAsync(CancellationToken ct = default)
        {
            await _lock.WaitAsync(ct);
            try
            {
                await EnsureOpenAsync(ct);

                var ident = new U_ECU_Identify_Protocol();
                ident.Log += msg => _logger.LogDebug("[YDIS] {Msg}", msg);
                var result = await ident.RunAsync(ct);

                var sccHex = ReportedEcuIdentity.SccHexOf(result.Scc) ?? "—";
                var discernmentHex = ReportedEcuIdentity.DiscernmentHexOf(result.Discernment) ?? "—";
                _logger.LogInformation("ECU identified: part={PartNumber} scc={Scc} discernment={Discernment}",
                    result.PartNumber, sccHex, discernmentHex);

                return new EcuIdentInfo(_cachedSerial, result.Discernment, result.Scc, result.PartNumber);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogExpectedFailure(LogLevel.Warning, ex, "YDIS identify failed - serial only");
                return new EcuIdentInfo(_cachedSerial, null, null, null);
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// The meta block's 6-byte serial field: bytes 250-256, "HAxxxx".
        /// </summary>
        internal static string? ExtractSerial(byte[] block)
        {
            // The serial is the same 6 bytes at 250..255 that 1280K uses as the HAK key.
            if (block.Length < 256) return null;
            var serial = Encoding.ASCII.GetString(block, 250, 6).Trim();
            // Padding is trimmed. A serial that is empty after trimming, or holds any
            // non-printable ASCII character, is rejected.
            if (serial.Length == 0 || !serial.All(c => c >= ' ' && c <= '~')) return null;
            return serial.StartsWith("HA", StringComparison.Ordinal) ? serial : null;
        }

        public void Dispose()
        {
            // The lock is disposed first. Later calls fail on it, apart from PowerDownVppAsync,
            // which returns false.
            _lock.Dispose();
            if (ProgrammerComms.Protocol.IsOpen())
            {
                try { ProgrammerComms.Protocol.Close(); } catch { }
            }
        }

        /// <summary>
        /// This is passed by ref to RegionBytes so every slice reads the one dictionary built
        /// above.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SectionReads
        {
            public Dictionary<uint, byte[]> sections;
        }

        /// <summary>
        /// Test seam: how ProbeIsProgrammerAsync spaces and repeats its
        /// version-block reads.
        /// </summary>
        internal static int ProbeReadAttempts = 6;
        /// <summary>
        /// The defaults give a probe at most 6 reads spaced 150 ms apart.
        /// </summary>
        internal static TimeSpan ProbeReadPause = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// Region bytes from the 1280K section reads; a region outside the
        /// sections read throws.
        /// </summary>
        private static byte[] RegionBytes(int address, int length, ref SectionReads reads)
            => AlignedSectionPlan.Slice(reads.sections, address, length)
               ?? throw new InvalidOperationException($"1280K identity region at 0x{address:X} was not covered by the section reads.");
    }
}
