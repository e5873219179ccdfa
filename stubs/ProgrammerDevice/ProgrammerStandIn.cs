// STAND-IN for the MELVARIO USB programmer, which is a device and not in this repository.
// It answers the frames the desktop's DiagProtocol stack sends (UT_DLL_V2_3 framing, the
// UT_Service_32Bit opcodes with or without AES, the locked -> unlock path) over a memory map of
// the programmer's blocks, so the desktop's own comms code runs without hardware.
using System.Buffers.Binary;
using System.Security.Cryptography;
using DiagProtocol;

namespace ProgrammerDevice;

/// <summary>
/// A programmer on bus address 1. Requests arrive through <see cref="Receive"/> (from
/// <see cref="MemoryPhy"/> or a serial stream) and every complete frame is answered.
/// </summary>
public class ProgrammerStandIn
{
    public const uint VersionBlockVA = 0x30000000;
    public const uint BoardStatusVA = 0x30003000;
    public const uint BootCommandVA = 0x30008000;
    public const uint VppVA = 0x70001100;
    public const uint KlineBaudVA = 0x70002000;
    public const uint KlineRxStatusVA = 0x70011000;
    public const uint KlineTxStatusVA = 0x70012000;
    public const uint KlineRxVA = 0x70040000;
    public const uint KlineTxVA = 0x70080000;
    public const uint DisplayLine3VA = 0x70100300;
    public const uint FirmwareCacheVA = 0x90000000;
    public const int KlineFifoSize = 4096;

    /// <summary>The AES key the service layer uses; the desktop's is sixteen zero bytes.</summary>
    public byte[]? AesKey { get; set; } = new byte[16];

    /// <summary>While locked, encrypted requests are refused with the unlock code until it is sent back.</summary>
    public bool Locked { get; set; }
    public uint UnlockCode { get; set; } = 0x5A17C0DE;

    /// <summary>A device that is not there: the port will not open.</summary>
    public bool Unplugged { get; set; }

    /// <summary>A device that stops answering: frames are swallowed.</summary>
    public bool Silent { get; set; }

    public string ApplicationName { get; set; } = "PROG";
    public string ApplicationVersion { get; set; } = "V02.01.00";
    public ushort SupplyMillivolts { get; set; } = 12800;
    public ushort VppMillivolts { get; set; }
    public bool BluetoothPowered { get; set; }

    /// <summary>The ECU on the K-line; null when none is connected.</summary>
    public EmulatedEcu? Ecu { get; set; }

    private uint _klineRxHighWater;

    /// <summary>Plain blocks by base address: what a write stores, a read returns.</summary>
    public Dictionary<uint, byte[]> Memory { get; } = new();

    public int FramesAnswered { get; private set; }

    /// <summary>Takes every complete frame off the front of <paramref name="tx"/> and returns the replies.</summary>
    public IEnumerable<byte> Receive(List<byte> tx)
    {
        var reply = new List<byte>();
        while (tx.Count >= 7)
        {
            var length = tx[3] << 8 | tx[4];
            if (tx.Count < 9 + length) break;
            var frame = tx.GetRange(0, 9 + length).ToArray();
            tx.RemoveRange(0, 9 + length);
            if (Silent || !SumMatches(frame, 5) || !SumMatches(frame, 7 + length)) continue;
            reply.AddRange(Frame(frame[0], frame[2], Service(frame.AsSpan(7, length).ToArray())));
            FramesAnswered++;
        }
        return reply;
    }

    private static bool SumMatches(byte[] frame, int count) =>
        Sum(frame.AsSpan(0, count)) == BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(count));

    private static ushort Sum(ReadOnlySpan<byte> bytes)
    {
        ushort sum = 0;
        foreach (var b in bytes) sum += b;
        return sum;
    }

    private static byte[] Frame(byte slave, byte sequence, byte[] payload)
    {
        var frame = new byte[9 + payload.Length];
        frame[0] = 0;
        frame[1] = slave;
        frame[2] = sequence;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(3), (ushort)payload.Length);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), Sum(frame.AsSpan(0, 5)));
        payload.CopyTo(frame, 7);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7 + payload.Length), Sum(frame.AsSpan(0, 7 + payload.Length)));
        return frame;
    }

    private byte[] Service(byte[] request)
    {
        var op = request[0];
        var encrypted = op is 0x03 or 0x04 or 0x05 && AesKey is not null;
        byte[] body = request[1..];
        byte[]? iv = null;
        if (encrypted)
        {
            iv = body[..16];
            body = AES_CBC.DecryptByteArray(body[16..], AesKey!, iv);
        }

        byte[] answer = op switch
        {
            0x01 or 0x03 when encrypted && Locked => LockedAnswer(op),
            0x02 or 0x04 when encrypted && Locked => LockedAnswer(op),
            0x01 or 0x03 => ReadAnswer(op, body),
            0x02 or 0x04 => Answer(op, WriteBlock(BinaryPrimitives.ReadUInt32BigEndian(body), body[4..])),
            0x05 => Answer(op, Unlock(BinaryPrimitives.ReadUInt32BigEndian(body))),
            _ => [(byte)(op | 0x80), 1],
        };
        return encrypted ? Encrypt(answer, iv!) : answer;
    }

    private byte[] Encrypt(byte[] answer, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = AesKey!;
        return aes.EncryptCbc(answer, iv, PaddingMode.PKCS7);
    }

    private byte[] LockedAnswer(byte op)
    {
        var answer = new byte[6];
        answer[0] = (byte)(op | 0x80);
        answer[1] = 2;
        BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(2), UnlockCode);
        return answer;
    }

    private byte[] ReadAnswer(byte op, byte[] body)
    {
        var data = ReadBlock(BinaryPrimitives.ReadUInt32BigEndian(body), BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(4)));
        return data is null ? [(byte)(op | 0x80), 1] : [(byte)(op | 0x80), 0, .. data];
    }

    private static byte[] Answer(byte op, bool ok) => [(byte)(op | 0x80), ok ? (byte)0 : (byte)1];

    private bool Unlock(uint code)
    {
        if (code != UnlockCode) return false;
        Locked = false;
        return true;
    }

    /// <summary>The bytes at <paramref name="va"/>, or null for an address the device does not map.</summary>
    protected virtual byte[]? ReadBlock(uint va, int length)
    {
        if (length == 0) return [];
        switch (va)
        {
            case VersionBlockVA:
                return Fit(new VersionBlock { ApplicationName = ApplicationName, ApplicationVerStr = ApplicationVersion, CommitID = "stand-in" }.Block, length);
            case BoardStatusVA:
                var status = new byte[11];
                BinaryPrimitives.WriteUInt32LittleEndian(status, (uint)Environment.TickCount);
                BinaryPrimitives.WriteUInt16LittleEndian(status.AsSpan(4), SupplyMillivolts);
                BinaryPrimitives.WriteUInt16LittleEndian(status.AsSpan(6), VppMillivolts);
                status[10] = BluetoothPowered ? (byte)1 : (byte)0;
                return Fit(status, length);
            case KlineRxStatusVA:
                var pending = (uint)Math.Min(Ecu?.Output.Count ?? 0, KlineFifoSize - 1);
                _klineRxHighWater = Math.Max(_klineRxHighWater, pending);
                return Fit(Words(pending, 0, _klineRxHighWater, KlineFifoSize), length);
            case KlineTxStatusVA:
                return Fit(Words(KlineFifoSize - 1, 0, 0, KlineFifoSize), length);
            case KlineRxVA:
                if (Ecu is null || Ecu.Output.Count < length) return null;
                return Enumerable.Range(0, length).Select(_ => Ecu.Output.Dequeue()).ToArray();
        }
        foreach (var (start, block) in Memory)
        {
            if (va >= start && va + length <= start + block.Length)
                return block.AsSpan((int)(va - start), length).ToArray();
        }
        return null;
    }

    /// <summary>Stores a write; false for an address the device refuses.</summary>
    protected virtual bool WriteBlock(uint va, byte[] data)
    {
        switch (va)
        {
            case VppVA:
                Ecu?.Vpp(BinaryPrimitives.ReadInt32LittleEndian(data));
                break;
            case KlineBaudVA:
                Ecu?.Baud(BinaryPrimitives.ReadInt32LittleEndian(data));
                break;
            case KlineRxStatusVA:
                Ecu?.Output.Clear();
                return true;
            case KlineTxStatusVA:
                return true;
            case KlineTxVA:
                foreach (var b in data) Ecu?.Receive(b);
                return true;
            case BootCommandVA:
                BootCommand((UCommsBootCommand)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 1);
                break;
        }
        foreach (var (start, block) in Memory)
        {
            if (va >= start && va + data.Length <= start + block.Length)
            {
                data.CopyTo(block, (int)(va - start));
                return true;
            }
        }
        Memory[va] = data;
        return true;
    }

    private enum UCommsBootCommand : uint { ClearApplCache = 1, ResetMicro = 2 }

    /// <summary>A reset hops between the application and the loader; clearing the cache drops the staged firmware.</summary>
    private void BootCommand(UCommsBootCommand command)
    {
        if (command == UCommsBootCommand.ResetMicro)
            ApplicationName = ApplicationName == "PROG" ? "LOADER" : "PROG";
        if (command == UCommsBootCommand.ClearApplCache)
            foreach (var start in Memory.Keys.Where(k => k >= FirmwareCacheVA).ToList()) Memory.Remove(start);
    }

    private static byte[] Words(params uint[] words)
    {
        var block = new byte[words.Length * 4];
        for (var i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(i * 4), words[i]);
        return block;
    }

    private static byte[] Fit(byte[] block, int length)
    {
        Array.Resize(ref block, length);
        return block;
    }
}
