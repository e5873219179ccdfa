/*
 * Drives an ECU over a K-line link through UCommsMsg to read, verify and program a 512 KB flash
 * image. Each public method runs its flow on the thread pool. Once past its argument checks, each
 * flow resets the FIFO statistics and stale FIFO contents, runs the prelude (VPP pulses, PIN, a
 * byte-echo handshake, then a switch to 62500 baud), does its work, and drops the baud back to
 * 9600 in a finally block. Reads go through Do0x80Read, which sends an echoed address-range
 * command and reassembles checksummed bank-select, data and end packets. Writing re-runs the
 * prelude with the ECU's own serial bytes, erases, then streams packets while pacing the TX FIFO.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MELVARIO.Desktop.Services.Ecu.Programmer;

/// <summary>
/// K-line programmer for 512 KB ECUs. Supports serial-only, detection
/// (serial + optional MELVARIO block + licence tail), full 512 KB, custom range,
/// verify-by-re-read, and 512 KB full write (erase + 0x40 packet program +
/// TX FIFO drain).
/// </summary>
internal sealed class U_ECU_512K_Protocol
{
    /// <summary>
    /// Six bytes that DoPrelude passes as the handshake in the prelude's handshake step, where the
    /// ECU must echo each one back. RunWrite runs a second prelude with the ECU's six serial bytes
    /// in their place.
    /// </summary>
    private static readonly byte[] HAK_ECHO = { 0x9B, 0xEC, 0x2B, 0x8B, 0xD4, 0x86 };

    /// <summary>
    /// 256 bytes from here end at 0x3FFFF, the last byte of bank 3; the serial and detect reads use
    /// this window.
    /// </summary>
    public const uint DefaultSerialAddress    = 0x3FF00;
    public const uint DefaultSerialLength     = 256;
    /// <summary>
    /// Lies inside the licence tail window (0x7FF60..0x7FF6F is within 0x7FF00..0x7FFFF).
    /// </summary>
    public const uint LicenceKeyAddress       = 0x7FF60;
    public const uint LicenceKeyLength        = 16;
    /// <summary>
    /// Tail plus length reaches 0x80000 exactly, so this is the last 256 bytes of the 512 KB image;
    /// RunDetect skips a MELVARIO block whose base is at or above this address.
    /// </summary>
    public const uint LicenceTailAddress      = 0x7FF00;
    public const uint LicenceTailLength       = 256;
    public const uint FullReadStartAddress    = 0x00000;
    /// <summary>
    /// Equals BankSize * BankCount (0x10000 * 8), which the full read, verify and write loops rely
    /// on to cover the image exactly.
    /// </summary>
    public const uint FullReadTotalBytes      = 0x80000;   // 512 KB
    public const uint BankSize                = 0x10000;
    public const int BankCount                = 8;

    /// <summary>
    /// Two bytes, sent high byte first in the prelude's PIN step.
    /// </summary>
    public const ushort DefaultPin = 0xF0F0;

    /// <summary>
    /// Prelude speed; DoCleanup also restores it after every flow that got past its argument
    /// checks.
    /// </summary>
    private const int KlineLowBaud   = 9600;
    /// <summary>
    /// Speed the prelude switches to before the final 0x0C echo; all 0x80 reads and write streaming
    /// happen at this rate.
    /// </summary>
    private const int KlineHighBaud  = 62500;
    /// <summary>
    /// Attempts per 64 KB bank in RunFull and RunVerify. Between attempts, RetryDelayMs is the
    /// silence window used to decide the failed stream has stopped.
    /// </summary>
    private const int CommandRetries = 3;
    private const int RetryDelayMs   = 100;

    // Timing constants.
    private const int VppLowMs          = 155;
    private const int VppHighWait1Ms    = 50;
    private const int Post0x00Ms        = 1000;
    private const int VppHighWait2Ms    = 66;
    private const int Post0x05Ms        = 25;
    private const int VppHighWait3Ms    = 66;
    private const int Post0x10Ms        = 500;
    private const int PostPinMs         = 137;
    private const int PostPin0x00Ms     = 46;
    private const int InterByteHakMs    = 14;
    private const int PostHakLastMs     = 17;
    private const int PostBaudSwMs      = 70;
    private const int InterByte0x80Ms   = 15;
    private const int PostEraseCmdMs    = 25;
    /// <summary>
    /// Upper bound for the 0xC1 erase-complete byte. EraseExpectedMs only sets the pace of the
    /// progress creep, not the timeout.
    /// </summary>
    private const int EraseTimeoutMs    = 30000;
    private const int EraseExpectedMs   = 16000;
    private const int PostWriteCmdMs    = 20;
    private const int PreBankStreamMs   = 15;
    /// <summary>
    /// Both TX FIFO timeouts apply only to the write flow, which is not cancellable once erase
    /// starts, so these bound how long it can hang.
    /// </summary>
    private const int TxFifoSpaceTimeoutMs = 10000;
    private const int TxFifoDrainTimeoutMs = 20000;

    /// <summary>
    /// Data bytes per write packet; 512 packets fill one 64 KB bank.
    /// </summary>
    private const int WritePacketSize = 128;
    private const int GenericByteTimeoutMs = 2000;
    private const int HandshakeByteTimeoutMs = 1000;
    /// <summary>
    /// Applied separately to a packet's 5-byte header and to its body, so one packet can take up to
    /// twice this.
    /// </summary>
    private const int PacketTimeoutMs = 5000;
    private const int PostHighBaudDelayMs = 10;

    /// <summary>
    /// Set by ExpectByte and Do0x80Read on failure and cleared at the start of each Do0x80Read; the
    /// Run methods copy it into result.Error.
    /// </summary>
    private string? LastError;

    /// <summary>
    /// Log receives every Emit message. DetectProgress reports 0-100 through the prelude and detect
    /// reads, and it fires from the prelude in every flow. WriteProgress tracks the erase stage of
    /// RunWrite.
    /// </summary>
    public event Action<string>? Log;
    public event Action<int>? DetectProgress;
    public event Action<int>? WriteProgress;

    private void BeginOperation()
    {
        // Fresh stats per operation; each Run method's finally block hands this same instance to
        // its result.
        _stats = new KlineFifoStats();
        // Only when the status query succeeds are both FIFOs cleared, dropping bytes left over
        // from an earlier operation so the first echo check sees only new traffic.
        if (UCommsMsg.Kline_RX_fifo_status_get())
        {
            UCommsMsg.Kline_TX_fifo_reset();
            UCommsMsg.Kline_RX_fifo_reset();
        }
    }

    private void DoCleanup()
    {
        try
        {
            Emit("Cleanup: K-line baud -> 9600 (VPP stays high)");
            UCommsMsg.KlineBaudrateSet(KlineLowBaud);
        }
        catch (Exception ex) { Emit("Cleanup error (non-fatal): " + ex.Message); }
    }

    /// <summary>
    /// Queues bytes into the K-line TX FIFO; false means the queue call failed. It does not wait
    /// for transmission.
    /// </summary>
    private static bool SendEcu(byte[] bytes)
        => UCommsMsg.Write_Kline_Usart_TX_Q(bytes, (uint)bytes.Length);

    private KlineFifoStats _stats = new();

    private bool TrackFifoStats()
    {
        // Reads the status block filled by the preceding Kline_RX_fifo_status_get call, so it must
        // be called right after a successful query.
        var s = UCommsMsg.kline_rx_fifo_status;
        if (s.fifo_size > 0) _stats.RxFifoSize = s.fifo_size;
        if (s.max_count > _stats.MaxRxCount) _stats.MaxRxCount = s.max_count;
        // Bit 0 of flags is treated as an overrun. A high-water mark that reached the FIFO size is
        // treated the same way, because bytes may have been lost either way. Both cases stop the
        // read and make RunFull/RunVerify stop retrying.
        if ((s.flags & 1) != 0)
        {
            _stats.RxOverrun = true;
            Emit($"FATAL: K-line RX FIFO overrun flag set (max_count={s.max_count}, fifo_size={s.fifo_size})");
            return false;
        }
        if (s.fifo_size > 0 && s.max_count >= s.fifo_size)
        {
            _stats.RxOverrun = true;
            Emit($"FATAL: K-line RX FIFO max_count ({s.max_count}) reached fifo_size ({s.fifo_size})");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects exactly count bytes or returns null on timeout, read failure or overrun; bytes
    /// already gathered are discarded on failure. Example: count 5, pend 3 gives a first chunk of
    /// 3, a 5 ms pause, then a chunk of 2. Each chunk is also capped at 2048 bytes. The timeout
    /// covers the whole count, not each byte.
    /// </summary>
    private async Task<byte[]?> WaitRxBytes(int count, int timeoutMs, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new byte[count];
        int got = 0;
        while (got < count && sw.ElapsedMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (UCommsMsg.Kline_RX_fifo_status_get())
            {
                if (!TrackFifoStats()) return null;
                if (UCommsMsg.kline_rx_fifo_status.pend > 0)
                {
                    uint want = (uint)(count - got);
                    uint chunk = Math.Min(UCommsMsg.kline_rx_fifo_status.pend, Math.Min(want, 2048u));
                    var buf = new byte[chunk];
                    if (!UCommsMsg.Read_Kline_Usart_RX_Q(buf, chunk)) return null;
                    Array.Copy(buf, 0, result, got, (int)chunk);
                    got += (int)chunk;
                    // Lets more bytes arrive before the next status poll instead of spinning on an
                    // empty FIFO.
                    if (got < count) await Task.Delay(5, ct);
                    continue;
                }
            }
            await Task.Delay(5, ct);
        }
        return got >= count ? result : null;
    }

    /// <summary>
    /// Fakes steady progress while waiting on a step with no progress reports. Example: 53 to 92
    /// over 16000 ms gives 16000/39 = 410 ms per step across 40 values. The 100 ms floor keeps
    /// short spans from flooding listeners. Cancelling the token ends the loop quietly.
    /// </summary>
    private async Task CreepWriteProgressAsync(int from, int to, int overMs, CancellationToken ct)
    {
        if (to <= from) return;
        int delay = Math.Max(100, overMs / (to - from));
        for (int v = from; v <= to; v++)
        {
            WriteProgress?.Invoke(v);
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Reads one byte and compares it. On timeout or mismatch it logs, sets LastError and returns
    /// false, so callers only add their own context.
    /// </summary>
    private async Task<bool> ExpectByte(byte expected, int timeoutMs, CancellationToken ct)
    {
        var b = await WaitRxBytes(1, timeoutMs, ct);
        if (b is null) { Emit($"FAIL: expected 0x{expected:X2}, got nothing (timeout)"); LastError = $"expected 0x{expected:X2}, timeout"; return false; }
        if (b[0] != expected) { Emit($"FAIL: expected 0x{expected:X2}, got 0x{b[0]:X2}"); LastError = $"expected 0x{expected:X2}, got 0x{b[0]:X2}"; return false; }
        return true;
    }

    /// <summary>
    /// Treats the FIFO as empty when free is within one byte of its size. A zero fifo_size means
    /// the status is not usable and keeps the loop waiting.
    /// </summary>
    private async Task<bool> WaitTxFifoDrain(int timeoutMs, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (UCommsMsg.Kline_TX_fifo_status_get())
            {
                var s = UCommsMsg.kline_tx_fifo_status;
                if (s.fifo_size > 0 && s.free >= s.fifo_size - 1) return true;
            }
            await Task.Delay(5, ct);
        }
        Emit("TX FIFO drain timeout");
        return false;
    }

    /// <summary>
    /// Polls every 2 ms until at least minFree bytes are free. On success the status block holds
    /// the value that RunWrite copies into its local free-space count.
    /// </summary>
    private async Task<bool> WaitTxFifoSpace(int minFree, int timeoutMs, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (UCommsMsg.Kline_TX_fifo_status_get() && UCommsMsg.kline_tx_fifo_status.free >= (uint)minFree)
                return true;
            await Task.Delay(2, ct);
        }
        Emit($"TX FIFO timeout waiting for {minFree} free bytes");
        return false;
    }

    /// <summary>
    /// Formats up to max bytes as spaced hex, adding " ..." when truncated. Example: a 40-byte
    /// array with max 32 shows 32 pairs plus " ...".
    /// </summary>
    private static string Hex(byte[]? bytes, int max = 32)
    {
        if (bytes is null) return "(null)";
        int len = Math.Min(max, bytes.Length);
        string s = string.Join(" ", bytes.Take(len).Select(b => $"{b:X2}"));
        return bytes.Length > len ? s + " ..." : s;
    }

    private void Emit(string msg) => Log?.Invoke(msg);

    /// <summary>
    /// Task.Run with an async lambda unwraps to the inner task, so the caller awaits the whole
    /// flow, and none of the flow starts on the caller's thread.
    /// </summary>
    public async Task<ReadResult> ReadSerialAsync(ushort pin, CancellationToken ct)
        => await Task.Run(() => RunSerial(pin, ct), ct);

    /// <summary>Detection-oriented read: reads up to three blocks - product
    /// serial (0x3FF00, always), the MELVARIO block (96 bytes; its address is
    /// resolved by the caller), and the licence tail (0x7FF00, last 0x100
    /// bytes). melvarioBaseResolver is called after the serial read with the 256
    /// serial bytes; it returns the block's base address, or null to skip.</summary>
    public async Task<DetectReadResult> ReadDetectAsync(
        ushort pin,
        CancellationToken ct,
        Func<byte[], CancellationToken, Task<uint?>>? melvarioBaseResolver = null)
        => await Task.Run(() => RunDetect(pin, ct, melvarioBaseResolver), ct);

    /// <summary>
    /// progress receives cumulative byte counts from 0 to 0x80000, including counts part-way
    /// through a bank.
    /// </summary>
    public async Task<ReadResult> ReadFullAsync(System.IProgress<int> progress, ushort pin, CancellationToken ct)
        => await Task.Run(() => RunFull(progress, pin, ct), ct);

    /// <summary>Read only the <paramref name="length"/> bytes at ECU address
    /// <paramref name="startAddr"/>. The 0x80 command takes a byte-exact range,
    /// so this is a true partial read.</summary>
    public async Task<ReadResult> ReadCustomAsync(uint startAddr, uint length, System.IProgress<int> progress, ushort pin, CancellationToken ct)
        => await Task.Run(() => RunCustom(startAddr, length, progress, pin, ct), ct);

    /// <summary>
    /// expected must be exactly 512 KB. ignoreRanges lists image addresses whose bytes are not
    /// compared.
    /// </summary>
    public async Task<VerifyResult> VerifyFullAsync(byte[] expected, IReadOnlyList<(int start, int end)> ignoreRanges, System.IProgress<int> progress, ushort pin, CancellationToken ct)
        => await Task.Run(() => RunVerify(expected, ignoreRanges, progress, pin, ct), ct);

    /// <summary>
    /// data must be exactly 512 KB. Cancellation is honoured only until the erase command is sent.
    /// </summary>
    public async Task<WriteResult> WriteFullAsync(byte[] data, System.IProgress<int> progress, ushort pin, CancellationToken ct)
        => await Task.Run(() => RunWrite(data, progress, pin, ct), ct);

    // ------------------------------------------------------------------
    // Flow implementations.
    // ------------------------------------------------------------------

    private async Task<ReadResult> RunSerial(ushort pin, CancellationToken ct)
    {
        // Inclusive range 0x3FF00..0x3FFFF, the same 256-byte window RunDetect reads first.
        uint start = DefaultSerialAddress;
        uint end = DefaultSerialAddress + DefaultSerialLength - 1;
        var result = new ReadResult { StartAddress = start, EndAddress = end };
        BeginOperation();
        try
        {
            if (!await DoPrelude(pin, ct)) { result.Error = "prelude failed"; return result; }
            var data = await Do0x80Read(start, end, ct);
            // Falls back to generic text only when Do0x80Read returned null without setting
            // LastError.
            if (data is null) { result.Error = LastError ?? "read failed"; return result; }
            result.Data = data;
            result.Success = true;
            Emit("Read complete.");
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    /// <summary>
    /// Progress runs 2, then 8-82 inside the prelude, then 88 after the serial read, 94 after the
    /// optional block and 100 after the tail. Serial and tail are stored only when everything
    /// succeeded, so a failed result carries no partial blocks.
    /// </summary>
    private async Task<DetectReadResult> RunDetect(ushort pin, CancellationToken ct, Func<byte[], CancellationToken, Task<uint?>>? melvarioBaseResolver = null)
    {
        var result = new DetectReadResult();
        BeginOperation();
        try
        {
            DetectProgress?.Invoke(2);
            if (!await DoPrelude(pin, ct)) { result.Error = "prelude failed"; return result; }
            result.PreludeOk = true;

            var serial = await Do0x80Read(DefaultSerialAddress, DefaultSerialAddress + DefaultSerialLength - 1, ct);
            if (serial is null) { result.Error = LastError ?? "serial read failed"; return result; }
            DetectProgress?.Invoke(88);

            // The resolver gets the raw 256 serial bytes and the token. A null resolver, a null
            // return, or a base at or above the licence tail all skip the 96-byte block.
            uint? melvarioBase = melvarioBaseResolver is null ? null : await melvarioBaseResolver(serial, ct);
            if (melvarioBase is uint blockBase && blockBase < LicenceTailAddress)
            {
                // Reads base..base+95 inclusive. Example: base 0x10000 reads 0x10000..0x1005F.
                var block = await Do0x80Read(blockBase, blockBase + 96 - 1, ct);
                if (block is null) { result.Error = LastError ?? "MELVARIO block read failed"; return result; }
                result.MelvarioBlock = block;
            }
            DetectProgress?.Invoke(94);

            var tail = await Do0x80Read(LicenceTailAddress, LicenceTailAddress + LicenceTailLength - 1, ct);
            if (tail is null) { result.Error = LastError ?? "licence tail read failed"; return result; }
            DetectProgress?.Invoke(100);

            result.SerialBlock = serial;
            result.TailBlock = tail;
            result.Success = true;
            Emit(result.MelvarioBlock is null
                ? "Detect read complete (serial + licence tail)."
                : "Detect read complete (serial + MELVARIO block + licence tail).");
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    /// <summary>
    /// Reads the image one 64 KB bank at a time rather than in one 0x80 command, so a failed bank
    /// is retried on its own.
    /// </summary>
    private async Task<ReadResult> RunFull(System.IProgress<int> progress, ushort pin, CancellationToken ct)
    {
        uint start = FullReadStartAddress;
        uint end = FullReadStartAddress + FullReadTotalBytes - 1;
        var result = new ReadResult { StartAddress = start, EndAddress = end };
        BeginOperation();
        try
        {
            if (!await DoPrelude(pin, ct)) { result.Error = "prelude failed"; return result; }

            var full = new byte[FullReadTotalBytes];
            int written = 0;
            for (int bank = 0; bank < BankCount; bank++)
            {
                ct.ThrowIfCancellationRequested();
                uint bankStart = start + (uint)(bank * BankSize);
                uint bankEnd = bankStart + BankSize - 1;
                // Copied per bank so the progress lambda reports the total before this bank plus
                // the bytes of this bank received so far, not the value of written at callback
                // time.
                int writtenSnapshot = written;
                byte[]? data = null;
                for (int attempt = 1; attempt <= CommandRetries; attempt++)
                {
                    data = await Do0x80Read(bankStart, bankEnd, ct, b => progress?.Report(writtenSnapshot + b));
                    if (data is not null && data.Length == BankSize)
                    {
                        if (attempt > 1) Emit($"bank {bank} OK on attempt {attempt}/{CommandRetries}");
                        break;
                    }
                    Emit($"bank {bank} attempt {attempt}/{CommandRetries}: {LastError ?? ($"got {data?.Length ?? 0} bytes")}");
                    data = null;
                    // After an overrun further attempts are skipped, because the statistics stay
                    // flagged for the rest of the operation.
                    if (_stats.RxOverrun) break;
                    // Wait out the rest of the failed bank's stream, discarding it, so the retry's echo check sees only its own bytes.
                    if (attempt < CommandRetries)
                        while (await WaitRxBytes(1, RetryDelayMs, ct) is not null) UCommsMsg.Kline_RX_fifo_reset();
                }
                if (data is null)
                {
                    result.Error = $"bank {bank} @ 0x{bankStart:X6}-0x{bankEnd:X6} after {CommandRetries} attempts: {LastError}";
                    Emit("FAIL: " + result.Error);
                    // Hand back whatever banks did arrive.
                    if (written > 0)
                    {
                        var partial = new byte[written];
                        Array.Copy(full, partial, written);
                        result.Data = partial;
                    }
                    return result;
                }

                Array.Copy(data, 0, full, written, (int)BankSize);
                written += (int)BankSize;
                progress?.Report(written);
            }

            result.Data = full;
            result.Success = true;
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    private async Task<ReadResult> RunCustom(uint startAddr, uint length, System.IProgress<int> progress, ushort pin, CancellationToken ct)
    {
        var result = new ReadResult();
        // The check is done in ulong so a start near uint.MaxValue cannot wrap and pass. Example:
        // start 0x7FF00 with length 0x100 ends at exactly 0x80000 and is allowed (end 0x7FFFF),
        // while length 0x101 is rejected. It returns before BeginOperation, so no cleanup runs.
        if (length == 0 || (ulong)startAddr + length > FullReadTotalBytes)
        {
            result.Error = $"start (0x{startAddr:X6}) + length (0x{length:X}) exceeds 0x{FullReadTotalBytes:X}";
            return result;
        }
        uint end = startAddr + length - 1;
        result.StartAddress = startAddr;
        result.EndAddress = end;
        BeginOperation();
        try
        {
            if (!await DoPrelude(pin, ct)) { result.Error = "prelude failed"; return result; }
            // This is a single 0x80 command over the whole range with no per-bank retry. Progress
            // counts bytes from startAddr, not absolute addresses.
            var data = await Do0x80Read(startAddr, end, ct, b => progress?.Report(b));
            if (data is null) { result.Error = LastError ?? "read failed"; return result; }
            result.Data = data;
            result.Success = true;
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    /// <summary>
    /// Re-reads the ECU bank by bank with the same retry rules as RunFull and compares each bank as
    /// soon as it arrives. It stops at the first differing byte outside ignoreRanges.
    /// </summary>
    private async Task<VerifyResult> RunVerify(byte[] expected, IReadOnlyList<(int start, int end)> ignoreRanges, System.IProgress<int> progress, ushort pin, CancellationToken ct)
    {
        var result = new VerifyResult();
        if (expected is null || expected.Length != FullReadTotalBytes)
        {
            result.Error = $"expected file size {FullReadTotalBytes}, got {expected?.Length ?? 0}";
            return result;
        }
        BeginOperation();
        try
        {
            if (!await DoPrelude(pin, ct)) { result.Error = "prelude failed"; return result; }

            for (int bank = 0; bank < BankCount; bank++)
            {
                ct.ThrowIfCancellationRequested();
                uint start = (uint)(bank * BankSize);
                uint end = start + BankSize - 1;
                // The bank's first address doubles as the count of bytes verified before it; it is
                // captured for the progress lambda.
                int verifiedSnapshot = bank * (int)BankSize;
                byte[]? data = null;
                for (int attempt = 1; attempt <= CommandRetries; attempt++)
                {
                    data = await Do0x80Read(start, end, ct, b => progress?.Report(verifiedSnapshot + b));
                    if (data is not null && data.Length == BankSize)
                    {
                        if (attempt > 1) Emit($"bank {bank} OK on attempt {attempt}/{CommandRetries}");
                        break;
                    }
                    Emit($"bank {bank} attempt {attempt}/{CommandRetries}: {LastError ?? ($"got {data?.Length ?? 0} bytes")}");
                    data = null;
                    if (_stats.RxOverrun) break;
                    // Wait out the rest of the failed bank's stream, discarding it, so the retry's echo check sees only its own bytes.
                    if (attempt < CommandRetries)
                        while (await WaitRxBytes(1, RetryDelayMs, ct) is not null) UCommsMsg.Kline_RX_fifo_reset();
                }
                if (data is null)
                {
                    result.Error = $"bank {bank} @ 0x{start:X6}-0x{end:X6} after {CommandRetries} attempts: {LastError}";
                    Emit("FAIL: " + result.Error);
                    return result;
                }

                // Compare the whole bank, skipping ignored ranges.
                int bankBase = bank * (int)BankSize;
                for (int i = 0; i < BankSize; i++)
                {
                    int addr = bankBase + i;
                    // Addresses are absolute image offsets, so ignoreRanges must use the same
                    // addressing as the expected array.
                    if (BinManipulator.IsInRanges(ignoreRanges, addr)) continue;
                    if (data[i] != expected[addr])
                    {
                        result.Mismatch = true;
                        result.MismatchAddress = (uint)(bankBase + i);
                        result.ActualByte = data[i];
                        result.ExpectedByte = expected[bankBase + i];
                        // On a mismatch, BytesVerified is the mismatch address, i.e. the number of
                        // bytes that matched before it. Example: a mismatch at 0x12345 gives
                        // BytesVerified 0x12345.
                        result.BytesVerified = bankBase + i;
                        return result;
                    }
                }
                result.BytesVerified = bankBase + (int)BankSize;
                progress?.Report(result.BytesVerified);
            }

            result.Success = true;
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    /// <summary>
    /// Runs in a fixed order: prelude with the standard handshake, serial read, prelude again with
    /// the serial as handshake, erase, write mode, bank streaming, then FIFO drain. Every byte
    /// after write mode is queued without any ECU reply being read, so success means only that
    /// everything was transmitted.
    /// </summary>
    private async Task<WriteResult> RunWrite(byte[] data, System.IProgress<int> progress, ushort pin, CancellationToken ct)
    {
        var result = new WriteResult();
        if (data is null || data.Length != FullReadTotalBytes)
        {
            result.Error = $"expected file size {FullReadTotalBytes}, got {data?.Length ?? 0}";
            return result;
        }
        BeginOperation();
        try
        {
            // ---- Unlock: read ECU's serial (validates the cable/ECU link) ----
            Emit("Reading ECU serial for write unlock...");
            if (!await DoPrelude(pin, ct)) { result.Error = "read prelude failed"; return result; }
            WriteProgress?.Invoke(PostWriteCmdMs);
            // Reads 32 bytes, 0x3FFE0..0x3FFFF. Offsets 26..31 of that block are ECU addresses
            // 0x3FFFA..0x3FFFF.
            var serialFull = await Do0x80Read(0x3FFE0, 0x3FFFF, ct);
            if (serialFull is null || serialFull.Length < 32)
                { result.Error = "serial read failed: " + LastError; return result; }

            var serial6 = new byte[6];
            Array.Copy(serialFull, 26, serial6, 0, 6);
            Emit($"Serial: {Hex(serial6, 32)} ({System.Text.Encoding.ASCII.GetString(serial6)})");

            // All-0xFF here means the chip is blank / partially erased from an
            // earlier write that never finished.
            result.EcuReadsErased = ErasedChipSignature.Matches(serial6);
            if (result.EcuReadsErased)
                Emit("WARNING: ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.");

            // ---- Re-post HAK with the ECU's serial ----
            Emit("Write init...");
            // Runs the full prelude again, VPP pulses and PIN included, echoing the six serial
            // bytes instead of HAK_ECHO.
            if (!await DoPreludeCore(pin, serial6, ct)) { result.Error = "write prelude failed"; return result; }
            WriteProgress?.Invoke(50);

            // ---- 0x20 Erase ----
            Emit("0x20 Erase...");
            WriteProgress?.Invoke(52);
            // This delay still uses ct, so cancellation can take effect here, just before the
            // erase command.
            await Task.Delay(PostEraseCmdMs, ct);
            // Once erase starts the write is not cancellable.
            CancellationToken writeCt = CancellationToken.None;
            if (!SendEcu(new byte[] { 0x20 })) { result.Error = "send 0x20 failed"; return result; }
            if (!await ExpectByte(0x20, GenericByteTimeoutMs, writeCt)) { result.Error = "0x20 echo: " + LastError; return result; }
            Emit("Erasing... (may take up to 20s)");
            // The creep runs in parallel while ExpectByte waits for 0xC1. It is cancelled and
            // awaited before moving on, so no progress callback fires after this block.
            using (var creepCts = CancellationTokenSource.CreateLinkedTokenSource(writeCt))
            {
                var creep = CreepWriteProgressAsync(53, 92, EraseExpectedMs, creepCts.Token);
                bool erased = await ExpectByte(0xC1, EraseTimeoutMs, writeCt);
                creepCts.Cancel();
                try { await creep; } catch (OperationCanceledException) { }
                if (!erased) { result.Error = "erase complete: " + LastError; return result; }
            }
            WriteProgress?.Invoke(100);
            Emit("Erase complete 0xC1 OK");

            // ---- 0x40 write mode ----
            await Task.Delay(PostWriteCmdMs, writeCt);
            if (!SendEcu(new byte[] { 0x40 })) { result.Error = "send 0x40 failed"; return result; }
            if (!await ExpectByte(0x40, GenericByteTimeoutMs, writeCt)) { result.Error = "0x40 echo: " + LastError; return result; }
            Emit("Write mode 0x40 OK");
            await Task.Delay(PreBankStreamMs, writeCt);

            // ---- Per-bank: select + stream ----
            int packetsPerBank = 512;   // 512 x 128-byte packets per 64 KB bank
            // 65536 is the same size as BankSize, matching 512 packets of 128 bytes.
            uint bankBytes = 65536;
            // Local count of TX FIFO bytes believed free. Starting at 0 forces a status query
            // before the first send. It is refreshed from status only when a packet would not fit
            // and is lowered by each packet queued, which avoids a status round trip per packet.
            uint writeOutSpace = 0;

            for (int bank = 0; bank < BankCount; bank++)
            {
                int bankBase = bank * (int)bankBytes;

                // All-0xFF banks are blank after the erase and can be skipped outright.
                bool allFF = true;
                // Any byte other than 0xFF means the bank must be programmed.
                for (int k = 0; k < bankBytes; k++)
                { if (data[bankBase + k] != 0xFF) { allFF = false; break; } }

                if (allFF)
                {
                    Emit($"Bank {bank} skipped (all 0xFF)");
                    // A skipped bank still advances BytesWritten and progress, so a run of skipped
                    // banks reports steady progress.
                    result.BytesWritten = bankBase + (int)bankBytes;
                    progress?.Report(result.BytesWritten);
                    continue;
                }

                // Bank number goes into the high nibble, the same place Do0x80Read takes it from
                // in the read-side bank-select packets. Example: bank 5 gives 0x50.
                byte bankId = (byte)(bank << 4);   // bank in bits 7-4

                var bankSelectPkt = BuildBankSelectPacket(bankId);
                if (writeOutSpace < (uint)bankSelectPkt.Length)
                {
                    if (!await WaitTxFifoSpace(bankSelectPkt.Length, TxFifoSpaceTimeoutMs, writeCt))
                    { result.Error = $"bank {bank} select TX FIFO timeout"; Emit("FAIL: " + result.Error); return result; }
                    writeOutSpace = UCommsMsg.kline_tx_fifo_status.free;
                }
                if (!SendEcu(bankSelectPkt)) { result.Error = $"bank {bank} select send failed"; Emit("FAIL: " + result.Error); return result; }
                writeOutSpace -= (uint)bankSelectPkt.Length;

                for (int pkt = 0; pkt < packetsPerBank; pkt++)
                {
                    // Offset within the bank, split high/low into the packet address. Example: pkt
                    // 3 gives 384 = 0x0180, so addrH 0x01 and addrL 0x80. The last packet, 511,
                    // gives 0xFF80.
                    int pktOff = pkt * WritePacketSize;
                    byte addrH = (byte)((pktOff >> 8) & 0xFF);
                    byte addrL = (byte)((pktOff) & 0xFF);
                    // Source offset is bankBase plus the in-bank offset, so each packet carries
                    // the bytes for exactly the address it names.
                    var wpkt = BuildWritePacket(addrH, addrL, data, bankBase + pkt * WritePacketSize);
                    if (writeOutSpace < (uint)wpkt.Length)
                    {
                        if (!await WaitTxFifoSpace(wpkt.Length, TxFifoSpaceTimeoutMs, writeCt))
                        { result.Error = $"bank {bank} pkt {pkt} TX FIFO timeout"; Emit("FAIL: " + result.Error); return result; }
                        writeOutSpace = UCommsMsg.kline_tx_fifo_status.free;
                    }
                    if (!SendEcu(wpkt)) { result.Error = $"bank {bank} pkt {pkt} send failed"; Emit("FAIL: " + result.Error); return result; }
                    writeOutSpace -= (uint)wpkt.Length;
                }
                result.BytesWritten = bankBase + (int)bankBytes;
                progress?.Report(result.BytesWritten);
                Emit($"Bank {bank} written");
            }

            // ---- TX FIFO drain ----
            Emit("Waiting for TX FIFO to drain...");
            // Waits until the FIFO is empty so every queued packet leaves at 62500 baud before the
            // finally block drops the baud to 9600.
            if (!await WaitTxFifoDrain(TxFifoDrainTimeoutMs, writeCt))
            {
                result.Error = "TX FIFO drain timeout - last bytes may not have been transmitted";
                Emit("FAIL: " + result.Error);
                return result;
            }

            result.Success = true;
            Emit("Write complete.");
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { result.Stats = _stats; DoCleanup(); }
    }

    /// <summary>Standard prelude using the fixed write/self-check echo.</summary>
    private Task<bool> DoPrelude(ushort pin, CancellationToken ct)
        => DoPreludeCore(pin, HAK_ECHO, ct);

    /// <summary>
    /// Standard UNTEL prime:
    ///   1. 9600, echo off, pulse VPP, send 0x00, wait 1 s
    ///   2. pulse VPP, send 0x05, expect 0x1A, wait 25 ms
    ///   3. pulse VPP, send 0x10, wait 500 ms
    ///   4. send PIN, expect 0x05, wait 137 ms
    ///   5. send 0x00, expect 0x1A, wait 46 ms
    ///   6. send handshake6, expect echo each byte, then 0x05 -> 0x05
    ///   7. K-line 62500, send 0x0C -> 0x0C, wait 70 ms
    /// </summary>
    private async Task<bool> DoPreludeCore(ushort pin, byte[] handshake6, CancellationToken ct)
    {
        DetectProgress?.Invoke(8);
        Emit("Step 1: K-line @ 9600, TX echo OFF");
        if (!UCommsMsg.KlineBaudrateSet(KlineLowBaud)) { Emit("FAIL: set K-line low baud"); return false; }
        // With TX echo off, the bytes read back are the ECU's replies rather than copies of this
        // side's own sends.
        if (!UCommsMsg.KlineTxEchoEnSet(false)) { Emit("FAIL: disable TX echo"); return false; }

        Emit("Step 2: VPP low -> high, send 0x00, wait 1s");
        // Per the log text, VppSet(2) selects 0V and VppSet(1) selects 15V. Each pulse is low for
        // VppLowMs and then high for a step-specific settle time.
        if (!UCommsMsg.VppSet(2)) { Emit("FAIL: VPP 0V"); return false; }
        await Task.Delay(VppLowMs, ct);
        if (!UCommsMsg.VppSet(1)) { Emit("FAIL: VPP 15V"); return false; }
        await Task.Delay(VppHighWait1Ms, ct);
        if (!SendEcu(new byte[] { 0x00 })) { Emit("FAIL: send 0x00 (1)"); return false; }
        await Task.Delay(Post0x00Ms, ct);

        Emit("Step 3: VPP cycle, send 0x05 -> 0x1A");
        if (!UCommsMsg.VppSet(2)) { Emit("FAIL: VPP 0V (2)"); return false; }
        await Task.Delay(VppLowMs, ct);
        if (!UCommsMsg.VppSet(1)) { Emit("FAIL: VPP 15V (2)"); return false; }
        await Task.Delay(VppHighWait2Ms, ct);
        if (!SendEcu(new byte[] { 0x05 })) { Emit("FAIL: send 0x05"); return false; }
        if (!await ExpectByte(0x1A, GenericByteTimeoutMs, ct)) return false;
        await Task.Delay(Post0x05Ms, ct);

        Emit("Step 4: VPP cycle, send 0x10");
        if (!UCommsMsg.VppSet(2)) { Emit("FAIL: VPP 0V (3)"); return false; }
        await Task.Delay(VppLowMs, ct);
        if (!UCommsMsg.VppSet(1)) { Emit("FAIL: VPP 15V (3)"); return false; }
        await Task.Delay(VppHighWait3Ms, ct);
        if (!SendEcu(new byte[] { 0x10 })) { Emit("FAIL: send 0x10"); return false; }
        await Task.Delay(Post0x10Ms, ct);

        // PIN goes out as two bytes in one send, high byte first. Example: 0xF0F0 sends F0 F0.
        byte pinHi = (byte)((pin >> 8) & 0xFF);
        byte pinLo = (byte)(pin & 0xFF);
        Emit($"Step 5: send PIN 0x{pin:X4} -> 0x05");
        if (!SendEcu(new byte[] { pinHi, pinLo })) { Emit("FAIL: send PIN"); return false; }
        if (!await ExpectByte(0x05, GenericByteTimeoutMs, ct)) return false;
        await Task.Delay(PostPinMs, ct);
        DetectProgress?.Invoke(38);

        Emit("Step 6: send 0x00 -> 0x1A");
        if (!SendEcu(new byte[] { 0x00 })) { Emit("FAIL: send 0x00 (2)"); return false; }
        if (!await ExpectByte(0x1A, GenericByteTimeoutMs, ct)) return false;
        await Task.Delay(PostPin0x00Ms, ct);

        Emit("Step 7: handshake echo " + Hex(handshake6, 32));
        DetectProgress?.Invoke(52);
        for (int i = 0; i < handshake6.Length; i++)
        {
            byte b = handshake6[i];
            if (!SendEcu(new byte[] { b })) { Emit($"FAIL: send handshake byte {i}"); return false; }
            if (!await ExpectByte(b, HandshakeByteTimeoutMs, ct)) return false;
            await Task.Delay(InterByteHakMs, ct);
        }
        Emit("Step 8: send 0x05 -> 0x05");
        if (!SendEcu(new byte[] { 0x05 })) { Emit("FAIL: send 0x05 (final)"); return false; }
        if (!await ExpectByte(0x05, HandshakeByteTimeoutMs, ct)) return false;
        await Task.Delay(PostHakLastMs, ct);
        DetectProgress?.Invoke(66);

        Emit($"Step 9: K-line baud -> {KlineHighBaud}, send 0x0C -> 0x0C");
        if (!UCommsMsg.KlineBaudrateSet(KlineHighBaud)) { Emit("FAIL: set K-line high baud"); return false; }
        // A short pause after the baud switch before the 0x0C probe, which is the first byte
        // exchanged at the new speed.
        await Task.Delay(PostHighBaudDelayMs, ct);
        if (!SendEcu(new byte[] { 0x0C })) { Emit("FAIL: send 0x0C"); return false; }
        if (!await ExpectByte(0x0C, HandshakeByteTimeoutMs, ct)) return false;
        await Task.Delay(PostBaudSwMs, ct);

        DetectProgress?.Invoke(82);

        return true;
    }

    /// <summary>
    /// Core 0x80 serial/block read. Returns the byte range on success or
    /// null on failure (LastError set).
    /// </summary>
    private async Task<byte[]?> Do0x80Read(uint startAddr, uint endAddr, CancellationToken ct, Action<int>? bytesProgress = null)
    {
        LastError = null;
        uint expectedLen = endAddr - startAddr + 1;

        byte[] cmd = {
            0x80,
            (byte)((startAddr >> 16) & 0xFF), (byte)((startAddr >> 8) & 0xFF), (byte)(startAddr & 0xFF),
            (byte)((endAddr >> 16) & 0xFF),   (byte)((endAddr >> 8) & 0xFF),   (byte)(endAddr & 0xFF),
        };
        for (int i = 0; i < cmd.Length; i++)
        {
            if (!SendEcu(new[] { cmd[i] })) { LastError = $"0x80 cmd byte {i} send failed"; return null; }
            if (!await ExpectByte(cmd[i], GenericByteTimeoutMs, ct)) return null;
            if (i < cmd.Length - 1) await Task.Delay(InterByte0x80Ms, ct);
        }

        var data = new byte[expectedLen];
        int written = 0;
        uint cursor = startAddr;
        int bankCurrent = -1;
        byte type = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Header layout: 0x3A marker, data length, two address bytes, packet type. The body
            // that follows is len data bytes, a checksum and a 0D 0A trailer.
            var hdr = await WaitRxBytes(5, PacketTimeoutMs, ct);
            if (hdr is null) { LastError = "timeout waiting for packet header"; return null; }
            if (hdr[0] != 0x3A) { LastError = $"expected 0x3A, got 0x{hdr[0]:X2}"; return null; }

            byte len = hdr[1];
            byte field1 = hdr[2];
            byte field2 = hdr[3];
            type = hdr[4];

            var rest = await WaitRxBytes(len + 3, PacketTimeoutMs, ct);
            if (rest is null) { LastError = "timeout waiting for packet body"; return null; }

            // The checksum makes length, address bytes, type and data sum to zero mod 256.
            // Example: len 2, fields 0, type 2, data 0x30 0x00 sums to 0x34, so the checksum byte
            // must be 0xCC.
            int sum = len + field1 + field2 + type;
            for (int i = 0; i < len; i++) sum += rest[i];
            byte expected_cs = (byte)((-sum & 0xFF));
            byte actual_cs = rest[len];
            if (expected_cs != actual_cs) { LastError = $"packet CS mismatch: expected 0x{expected_cs:X2}, got 0x{actual_cs:X2}"; return null; }
            if (rest[len + 1] != 0x0D || rest[len + 2] != 0x0A) { LastError = $"missing 0D 0A trailer: got 0x{rest[len + 1]:X2} 0x{rest[len + 2]:X2}"; return null; }

            if (type == 0x02)
            {
                if (len != 2) { LastError = $"bank-select length {len}, expected 2"; return null; }
                // Bank number comes from the high nibble of the first data byte, so 0x30 selects
                // bank 3.
                bankCurrent = (rest[0] >> 4) & 0x0F;
            }
            else if (type == 0x00)
            {
                if (bankCurrent < 0) { LastError = "data packet before bank-select"; return null; }
                // Absolute address is bank<<16 plus the two header bytes. Example: bank 3, field1
                // 0xFF, field2 0x00 gives 0x3FF00. Packets must arrive back to back, so each must
                // start where the previous one ended.
                uint pktAddr = ((uint)bankCurrent << 16) | ((uint)field1 << 8) | field2;
                if (pktAddr != cursor) { LastError = $"address gap: expected 0x{cursor:X6}, got 0x{pktAddr:X6}"; return null; }
                // Rejects data that would overrun the requested range before anything is copied.
                if (written + len > data.Length) { LastError = "data overflow"; return null; }
                Array.Copy(rest, 0, data, written, len);
                written += len;
                cursor += (uint)len;
                bytesProgress?.Invoke(written);
            }
            else
            {
                break;
            }
        }

        // Reached only after the loop ended on a packet that was neither type 0x00 nor 0x02; that
        // last packet's type decides success.
        if (type != 0x01) { LastError = $"unknown packet type 0x{type:X2}"; return null; }
        if (written != expectedLen) { LastError = $"got {written} bytes, expected {expectedLen}"; return null; }

        return data;
    }

    /// <summary>
    /// Fixed 8-byte packet: marker, length 2, address 00 00, type 2, bankId, 00, checksum. It has
    /// no 0D 0A trailer. The checksum is the negated sum 2+2+bankId. Example: bankId 0x50 sums to
    /// 0x54, giving 0xAC.
    /// </summary>
    private static byte[] BuildBankSelectPacket(byte bankId)
    {
        byte cs = (byte)((-(byte)(4 + bankId)) & 0xFF);
        return new byte[] { 0x3A, 0x02, 0x00, 0x00, 0x02, bankId, 0x00, cs };
    }

    /// <summary>
    /// Builds a 134-byte packet: marker, length 0x80, addrH, addrL, type 0, 128 data bytes,
    /// checksum. There is no 0D 0A trailer. The checksum covers every byte between the marker and
    /// itself, so those bytes plus the checksum sum to zero mod 256. srcOffset must leave 128 bytes
    /// in src.
    /// </summary>
    private static byte[] BuildWritePacket(byte addrH, byte addrL, byte[] src, int srcOffset)
    {
        var pkt = new byte[5 + WritePacketSize + 1];
        pkt[0] = 0x3A;
        pkt[1] = WritePacketSize;
        pkt[2] = addrH;
        pkt[3] = addrL;
        pkt[4] = 0x00;
        Array.Copy(src, srcOffset, pkt, 5, WritePacketSize);
        int sum = 0;
        for (int i = 1; i < pkt.Length - 1; i++) sum += pkt[i];
        pkt[pkt.Length - 1] = (byte)((-sum) & 0xFF);
        return pkt;
    }

    /// <summary>
    /// On failure Data stays empty unless RunFull returns the whole banks it read. StartAddress and
    /// EndAddress are an inclusive range, and RunCustom leaves them 0 when its argument check
    /// fails.
    /// </summary>
    public sealed class ReadResult
    {
        public bool Success;
        public uint StartAddress;
        public uint EndAddress;
        public string Error = "";
        public byte[] Data = Array.Empty<byte>();
        public KlineFifoStats Stats = new();
    }

    /// <summary>Result of a detection-oriented read (serial + optional MELVARIO
    /// block + licence tail).</summary>
    public sealed class DetectReadResult
    {
        public bool Success;
        public bool PreludeOk;
        public byte[] SerialBlock = Array.Empty<byte>();
        /// <summary>
        /// Also left null when the resolver returned a base at or above the licence tail address.
        /// </summary>
        public byte[]? MelvarioBlock;                 // null if the resolver returned no base
        public byte[] TailBlock = Array.Empty<byte>();
        public string Error = "";
        public KlineFifoStats Stats = new();
    }

    public sealed class VerifyResult
    {
        public bool Success;
        public bool Mismatch;
        /// <summary>
        /// The mismatch fields are meaningful only when Mismatch is true. Success stays false in
        /// that case, and Error stays empty.
        /// </summary>
        public uint MismatchAddress;
        public byte ActualByte;
        public byte ExpectedByte;
        public int BytesVerified;
        public string Error = "";
        public KlineFifoStats Stats = new();
    }

    public sealed class WriteResult
    {
        public bool Success;
        /// <summary>
        /// Counts whole banks processed, skipped all-0xFF banks included, so it stays a multiple of
        /// 64 KB.
        /// </summary>
        public int BytesWritten;
        /// <summary>True when the serial region reads back as all-0xFF.</summary>
        public bool EcuReadsErased;
        /// <summary>
        /// Empty on success; otherwise names the step that failed.
        /// </summary>
        public string Error = "";
        public KlineFifoStats Stats = new();
    }
}
