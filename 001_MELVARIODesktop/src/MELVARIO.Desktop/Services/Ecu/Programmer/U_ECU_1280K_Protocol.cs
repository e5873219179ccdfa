/*
 * Reads, verifies and writes the 0x140000-byte image over the K-line. Each run first clears the
 * FIFOs, then runs Prelude at 9600 baud, which ends by switching to 62500. Whatever happens, the
 * run sets 9600 baud again when it finishes. Reads request ranges with 0x80 commands split at 64
 * KB bank boundaries and unscramble each packet by address. Writes erase with 0x20, open
 * programming with 0x40, then send only the banks that hold a non-0xFF byte, as checksummed
 * 128-byte packets. Failures come back in result objects carrying the _lastError text, not as
 * exceptions.
 */
using System.Diagnostics;

namespace MELVARIO.Desktop.Services.Ecu.Programmer;

/// <summary>
/// K-line programmer for 1280 KB ECUs, on the pattern of <see cref="U_ECU_512K_Protocol"/>: the
/// same prelude (with the ECU's own 6-byte HAK as the write handshake), the same 0x80 read and
/// 0x20/0x40 erase-and-program packets, over twenty 64 KB banks. No wire description of this
/// family stands in the code base, so the one difference is the plainest one its "decrypted"
/// results imply: every data byte on the line is scrambled as <c>b ^ 0xA5 ^ (address &amp; 0xFF)</c>.
/// </summary>
internal sealed class U_ECU_1280K_Protocol
{
    private static readonly byte[] HakEcho = { 0x9B, 0xEC, 0x2B, 0x8B, 0xD4, 0x86 };

    /// <summary>
    /// 0x140000 is 1,310,720 bytes, which is BankCount (20) banks of BankSize (0x10000).
    /// </summary>
    public const uint TotalBytes = 0x140000;
    private const uint BankSize = 0x10000;
    private const int BankCount = 20;
    private const int PacketSize = 128;
    /// <summary>
    /// The byte timeout covers each echo and prelude reply, the packet timeout is Receive's default
    /// for a whole header or body, and the erase timeout bounds the wait for erase completion.
    /// </summary>
    private const int ByteTimeoutMs = 2000;
    private const int PacketTimeoutMs = 5000;
    private const int EraseTimeoutMs = 30000;

    /// <summary>
    /// Send, Expect, Prelude and Read0x80 set this when a step fails, and the run methods copy it
    /// into their result's Error.
    /// </summary>
    private string? _lastError;

    public event Action<string>? Log;

    public sealed class ReadResult
    {
        public bool Success;
        /// <summary>
        /// Set as soon as the prelude passes, so a caller can tell a handshake failure from a
        /// failure in the data transfer that follows.
        /// </summary>
        public bool PreludeOk;
        /// <summary>
        /// Holds the unscrambled bytes, and is set only when the whole range arrived.
        /// </summary>
        public byte[]? Decrypted;
        public string Error = "";
    }

    /// <summary>The 256-byte meta block at offset 0xF00 of the aligned 4 KB section at 0x3F000.</summary>
    public static byte[] MetaBlockFromAlignedRead(byte[] section4K) => section4K[0xF00..0x1000];

    /// <summary>
    /// XOR applied twice cancels out, so the same function scrambles bytes for writing and
    /// unscrambles them after reading. Only the low address byte takes part. Example: 0x00 at
    /// address 0x0110 gives 0x00 ^ 0xA5 ^ 0x10 = 0xB5, and scrambling 0xB5 at that address gives
    /// 0x00 again.
    /// </summary>
    public static byte Scramble(byte b, uint address) => (byte)(b ^ 0xA5 ^ (address & 0xFF));

    public Task<ReadResult> ReadCustomAsync(uint start, uint length, IProgress<int>? progress, ushort pin, CancellationToken ct) =>
        Task.Run(() => RunRead(start, length, progress, pin, ct), ct);

    public Task<ReadResult> ReadFullAsync(IProgress<int>? progress, ushort pin, CancellationToken ct) =>
        Task.Run(() => RunRead(0, TotalBytes, progress, pin, ct), ct);

    public async Task<U_ECU_512K_Protocol.VerifyResult> VerifyFullAsync(byte[] expected, IReadOnlyList<(int, int)>? ignoreRanges,
        IProgress<int> progress, ushort pin, CancellationToken ct)
    {
        var result = new U_ECU_512K_Protocol.VerifyResult();
        // The size is checked before any traffic on the line, so a wrong file never starts a read.
        if (expected.Length != TotalBytes) { result.Error = $"expected file size {TotalBytes}, got {expected.Length}"; return result; }
        var read = await ReadFullAsync(progress, pin, ct);
        if (!read.Success) { result.Error = read.Error; return result; }
        for (int i = 0; i < expected.Length; i++)
        {
            // Stops at the first difference outside the ignore ranges. BytesVerified is then that
            // byte's index, which is the count of bytes that matched before it.
            if (read.Decrypted![i] == expected[i] || BinManipulator.IsInRanges(ignoreRanges, i)) continue;
            result.Mismatch = true;
            result.MismatchAddress = (uint)i;
            result.ExpectedByte = expected[i];
            result.ActualByte = read.Decrypted[i];
            result.BytesVerified = i;
            return result;
        }
        result.BytesVerified = expected.Length;
        result.Success = true;
        return result;
    }

    public Task<U_ECU_512K_Protocol.WriteResult> WriteFullAsync(byte[] data, IProgress<int> progress, ushort pin, byte[]? hak, CancellationToken ct) =>
        Task.Run(() => RunWrite(data, progress, pin, hak, ct), ct);

    private async Task<ReadResult> RunRead(uint start, uint length, IProgress<int>? progress, ushort pin, CancellationToken ct)
    {
        var result = new ReadResult();
        // The sum is taken in ulong so that a large start cannot wrap around uint and pass the
        // check. For example, start 0xFFFFFFF0 with length 0x20 would wrap to 0x10 in uint.
        if (length == 0 || (ulong)start + length > TotalBytes) { result.Error = "range exceeds the 1280K image"; return result; }
        Begin();
        try
        {
            // Reads always present the built-in HakEcho as the six handshake bytes.
            if (!await Prelude(pin, HakEcho, ct)) { result.Error = _lastError ?? "prelude failed"; return result; }
            result.PreludeOk = true;
            var data = new byte[length];
            for (uint done = 0; done < length;)
            {
                // Each request ends at the next bank boundary. Example: start 0x0FF00 with length
                // 0x300 gives a first chunk of 0x100 (up to 0x0FFFF), then 0x200 from 0x10000.
                // Progress reports bytes done, not a percentage.
                var chunk = Math.Min(BankSize - (start + done) % BankSize, length - done);
                var part = await Read0x80(start + done, start + done + chunk - 1, ct);
                if (part is null) { result.Error = _lastError ?? "read failed"; return result; }
                part.CopyTo(data, (int)done);
                done += chunk;
                progress?.Report((int)done);
            }
            result.Decrypted = data;
            result.Success = true;
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { UCommsMsg.KlineBaudrateSet(9600); }
    }

    private async Task<U_ECU_512K_Protocol.WriteResult> RunWrite(byte[] data, IProgress<int> progress, ushort pin, byte[]? hak, CancellationToken ct)
    {
        var result = new U_ECU_512K_Protocol.WriteResult();
        if (data.Length != TotalBytes) { result.Error = $"expected file size {TotalBytes}, got {data.Length}"; return result; }
        Begin();
        try
        {
            // Recorded before the prelude. It is true only when a HAK was passed and that HAK
            // matches the erased-chip signature.
            result.EcuReadsErased = hak is not null && ErasedChipSignature.Matches(hak);
            // A caller's HAK replaces HakEcho as the handshake. A null HAK falls back to HakEcho.
            if (!await Prelude(pin, hak ?? HakEcho, ct)) { result.Error = "write prelude failed: " + _lastError; return result; }
            // Once the erase starts the write is not cancellable.
            var writeCt = CancellationToken.None;
            // The order is fixed: 0x20 must be echoed, then a 0xC1 must arrive within
            // EraseTimeoutMs, then 0x40 must be echoed. Only after that are any bank packets sent.
            if (!await Command(0x20, writeCt)) { result.Error = "0x20 echo: " + _lastError; return result; }
            if (!await Expect(0xC1, EraseTimeoutMs, writeCt)) { result.Error = "erase complete: " + _lastError; return result; }
            if (!await Command(0x40, writeCt)) { result.Error = "0x40 echo: " + _lastError; return result; }
            for (int bank = 0; bank < BankCount; bank++)
            {
                uint bankBase = (uint)bank * BankSize;
                // A bank whose 64 KB is entirely 0xFF gets no select and no packets, but still
                // counts toward BytesWritten and progress.
                if (data.AsSpan((int)bankBase, (int)BankSize).IndexOfAnyExcept((byte)0xFF) >= 0)
                {
                    // The bank id is the bank number shifted left by three, so bank 3 gives 0x18.
                    // The last byte negates the sum of the bytes after 0x3A: 2 + 0 + 0 + 2 + 0x18
                    // = 0x1C, and -0x1C = 0xE4. That makes the packet sum to zero, the same rule
                    // Read0x80 checks, and Read0x80 recovers the bank as this byte shifted right
                    // by three.
                    var bankId = (byte)(bank << 3);
                    if (!await Send([0x3A, 0x02, 0x00, 0x00, 0x02, bankId, 0x00, (byte)-(4 + bankId)], writeCt)) { result.Error = $"bank {bank} select failed"; return result; }
                    for (uint off = 0; off < BankSize; off += PacketSize)
                    {
                        // The packet is 134 bytes: 0x3A, length 128, the in-bank offset high and
                        // low, type 0x00, 128 scrambled data bytes, and a checksum.
                        var pkt = new byte[5 + PacketSize + 1];
                        pkt[0] = 0x3A; pkt[1] = PacketSize; pkt[2] = (byte)(off >> 8); pkt[3] = (byte)off; pkt[4] = 0x00;
                        // Scrambling uses the full image address, so the data bytes depend on
                        // where they land in the image.
                        for (int i = 0; i < PacketSize; i++) pkt[5 + i] = Scramble(data[bankBase + off + i], bankBase + off + (uint)i);
                        int sum = 0;
                        // The sum runs from the length byte through the last data byte, and the
                        // checksum is its negation, so those bytes plus the checksum total zero
                        // modulo 256.
                        for (int i = 1; i < pkt.Length - 1; i++) sum += pkt[i];
                        pkt[^1] = (byte)-sum;
                        if (!await Send(pkt, writeCt)) { result.Error = $"bank {bank} packet at 0x{off:X4} failed"; return result; }
                    }
                    Log?.Invoke($"Bank {bank} written");
                }
                // BytesWritten counts whole banks and includes skipped ones. It is only advanced
                // after a bank's packets were all accepted.
                result.BytesWritten = (int)(bankBase + BankSize);
                progress.Report(result.BytesWritten);
            }
            result.Success = true;
            return result;
        }
        catch (OperationCanceledException) { result.Error = "cancelled"; return result; }
        catch (Exception ex) { result.Error = "exception: " + ex.Message; return result; }
        finally { UCommsMsg.KlineBaudrateSet(9600); }
    }

    /// <summary>
    /// Both FIFOs are reset only when the status query succeeds. Otherwise the run starts with
    /// whatever the FIFOs hold.
    /// </summary>
    private static void Begin()
    {
        if (UCommsMsg.Kline_RX_fifo_status_get())
        {
            UCommsMsg.Kline_TX_fifo_reset();
            UCommsMsg.Kline_RX_fifo_reset();
        }
    }

    /// <summary>The prelude of <see cref="U_ECU_512K_Protocol"/>, with <paramref name="handshake6"/> echoed.</summary>
    private async Task<bool> Prelude(ushort pin, byte[] handshake6, CancellationToken ct)
    {
        // Before each step of the fixed sequence, VPP is set to 2 and then 1, followed by a 50 ms
        // pause. A reply is awaited only for steps whose expected byte is non-null. The PIN goes
        // out big-endian, so 0x1234 is sent as 0x12, 0x34.
        if (!UCommsMsg.KlineBaudrateSet(9600) || !UCommsMsg.KlineTxEchoEnSet(false)) { _lastError = "K-line setup refused"; return false; }
        foreach (var (tx, reply) in new (byte[] Tx, byte? Reply)[]
                 { ([0x00], null), ([0x05], 0x1A), ([0x10], null), ([(byte)(pin >> 8), (byte)pin], 0x05), ([0x00], 0x1A) })
        {
            if (!UCommsMsg.VppSet(2) || !UCommsMsg.VppSet(1)) { _lastError = "VPP refused"; return false; }
            await Task.Delay(50, ct);
            if (!await Send(tx, ct)) return false;
            if (reply is { } r && !await Expect(r, ByteTimeoutMs, ct)) return false;
        }
        // Each handshake byte, and the 0x05 after them, must be echoed within ByteTimeoutMs.
        foreach (var b in handshake6)
            if (!await Command(b, ct)) return false;
        if (!await Command(0x05, ct)) return false;
        // The 0x0C that follows is sent and echoed at the higher baud.
        if (!UCommsMsg.KlineBaudrateSet(62500)) { _lastError = "K-line high baud refused"; return false; }
        return await Command(0x0C, ct);
    }

    private async Task<byte[]?> Read0x80(uint start, uint end, CancellationToken ct)
    {
        // Start and end go out as 24-bit big-endian values, and end is inclusive. For example,
        // 0x010000 to 0x01FFFF requests one full bank.
        byte[] cmd = [0x80, (byte)(start >> 16), (byte)(start >> 8), (byte)start, (byte)(end >> 16), (byte)(end >> 8), (byte)end];
        foreach (var b in cmd)
            if (!await Command(b, ct)) return null;

        // The end is inclusive, hence the +1.
        var data = new byte[end - start + 1];
        int written = 0, bank = -1;
        while (true)
        {
            // Each packet has a 5-byte header (0x3A, data length, address high, address low,
            // type). The body read next holds the data bytes, with the checksum at index length.
            var hdr = await Receive(5, ct);
            if (hdr is null || hdr[0] != 0x3A) { _lastError = "bad packet header"; return null; }
            var rest = await Receive(hdr[1] + 3, ct);
            if (rest is null) { _lastError = "timeout waiting for packet body"; return null; }
            // The checksum rule is the same one RunWrite uses: the negated sum of the length,
            // address, type and data bytes.
            int sum = hdr[1] + hdr[2] + hdr[3] + hdr[4];
            for (int i = 0; i < hdr[1]; i++) sum += rest[i];
            if ((byte)-sum != rest[hdr[1]]) { _lastError = "packet checksum mismatch"; return null; }
            // A type 0x02 packet sets the bank for the data packets after it. Any type other than
            // 0x00 or 0x02 ends the stream.
            if (hdr[4] == 0x02) { bank = rest[0] >> 3; continue; }
            if (hdr[4] != 0x00) break;
            // Example: bank 1 with header address 0x0080 gives 0x010080.
            uint address = ((uint)bank << 16) | ((uint)hdr[2] << 8) | hdr[3];
            // Data must arrive in order from start, with no gap or overrun. A data packet that
            // comes before any bank packet leaves bank at -1 and is rejected.
            if (bank < 0 || address != start + written || written + hdr[1] > data.Length) { _lastError = $"address gap at 0x{address:X6}"; return null; }
            for (int i = 0; i < hdr[1]; i++) data[written + i] = Scramble(rest[i], address + (uint)i);
            written += hdr[1];
        }
        // An end marker before the whole range arrived is a failure, not a short result.
        if (written != data.Length) { _lastError = $"got {written} bytes, expected {data.Length}"; return null; }
        return data;
    }

    /// <summary>
    /// Every command byte has to come back as an echo within ByteTimeoutMs.
    /// </summary>
    private async Task<bool> Command(byte b, CancellationToken ct) => await Send([b], ct) && await Expect(b, ByteTimeoutMs, ct);

    /// <summary>
    /// Queuing the bytes is synchronous. The task only wraps the outcome.
    /// </summary>
    private Task<bool> Send(byte[] bytes, CancellationToken ct)
    {
        var ok = UCommsMsg.Write_Kline_Usart_TX_Q(bytes, (uint)bytes.Length);
        if (!ok) _lastError = "K-line send failed";
        return Task.FromResult(ok);
    }

    private async Task<bool> Expect(byte expected, int timeoutMs, CancellationToken ct)
    {
        var got = await Receive(1, ct, timeoutMs);
        if (got?[0] == expected) return true;
        _lastError = got is null ? $"expected 0x{expected:X2}, timeout" : $"expected 0x{expected:X2}, got 0x{got[0]:X2}";
        Log?.Invoke("FAIL: " + _lastError);
        return false;
    }

    /// <summary>
    /// Collects exactly count bytes, polling every 2 ms. The timeout runs over the whole receive,
    /// not per byte. A partial receive gives null.
    /// </summary>
    private static async Task<byte[]?> Receive(int count, CancellationToken ct, int timeoutMs = PacketTimeoutMs)
    {
        var result = new byte[count];
        int got = 0;
        var sw = Stopwatch.StartNew();
        while (got < count && sw.ElapsedMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (UCommsMsg.Kline_RX_fifo_status_get() && UCommsMsg.kline_rx_fifo_status.pend > 0)
            {
                // Taking no more than the bytes still needed leaves any surplus in the FIFO for
                // the next Receive.
                var chunk = Math.Min(UCommsMsg.kline_rx_fifo_status.pend, (uint)(count - got));
                var buf = new byte[chunk];
                if (!UCommsMsg.Read_Kline_Usart_RX_Q(buf, chunk)) return null;
                buf.CopyTo(result, got);
                got += (int)chunk;
                continue;
            }
            await Task.Delay(2, ct);
        }
        return got == count ? result : null;
    }
}
