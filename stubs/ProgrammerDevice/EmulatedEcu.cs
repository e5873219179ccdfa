// STAND-IN for the vehicle ECU behind the programmer's K-line, which is a device and not in this
// repository. It answers the byte sequences the desktop's K-line drivers send: the boot prelude
// (VPP cycle, 0x05/0x10, PIN, the six handshake bytes, baud switch), the 0x80 read packets, the
// 0x20 erase and the 0x40 program stream, and outside boot mode the diagnostic wake, the 0x0F
// identity block and the 0x31 remote-control reset.
namespace ProgrammerDevice;

/// <summary>
/// An ECU of 512 KB (banks in bits 7-4 of the bank byte) or 1280 KB (bits 7-3, every data byte on
/// the line scrambled as <c>b ^ 0xA5 ^ (address &amp; 0xFF)</c>). What it sends back waits in
/// <see cref="Output"/> for the programmer's K-line RX FIFO.
/// </summary>
public sealed class EmulatedEcu(int size)
{
    public byte[] Image { get; } = Enumerable.Repeat((byte)0xFF, size).ToArray();
    public ushort Pin { get; set; } = 0xF0F0;
    public ushort Scc { get; set; }
    public byte Discernment { get; set; }
    public string PartNumber { get; set; } = "";
    public int Resets { get; private set; }
    public Queue<byte> Output { get; } = new();

    private bool Is1280K => Image.Length > 0x80000;
    private int BankShift => Is1280K ? 3 : 4;

    private bool _boot, _programming;
    private int _step, _bank;
    private readonly List<byte> _request = new();
    private readonly Queue<byte> _identity = new();

    /// <summary>VPP to ground wakes the boot loader; later cycles of the same prelude change nothing.</summary>
    public void Vpp(int state)
    {
        if (state != 2 || _boot) return;
        _boot = true;
        _step = 0;
        _programming = false;
        _request.Clear();
    }

    /// <summary>Back at 9600 baud the ECU leaves boot mode and answers diagnostics.</summary>
    public void Baud(int baud)
    {
        if (baud == 9600) _boot = false;
        _request.Clear();
    }

    public void Receive(byte b)
    {
        if (_boot) Boot(b);
        else Diagnostic(b);
    }

    private void Boot(byte b)
    {
        switch (_step)
        {
            case 0 when b == 0x00: _step = 1; break;
            case 1 when b == 0x05: Send(0x1A); _step = 2; break;
            case 2 when b == 0x10: _step = 3; break;
            case 3: _request.Add(b); _step = 4; break;
            case 4 when (_request[0] << 8 | b) == Pin: _request.Clear(); Send(0x05); _step = 5; break;
            case 5 when b == 0x00: Send(0x1A); _step = 6; break;
            case >= 6 and < 12: Send(b); _step++; break;
            case 12 when b == 0x05: Send(0x05); _step = 13; break;
            case 13 when b == 0x0C: Send(0x0C); _step = 14; break;
            case 14 when _programming: Program(b); break;
            case 14: Command(b); break;
            default: _step = -1; break;   // a wrong byte: silent until the next prelude
        }
    }

    private void Command(byte b)
    {
        if (_request.Count == 0 && b == 0x20)
        {
            Send(0x20);
            Array.Fill(Image, (byte)0xFF);
            Send(0xC1);
            return;
        }
        if (_request.Count == 0 && b == 0x40)
        {
            Send(0x40);
            _programming = true;
            return;
        }
        if (_request.Count == 0 && b != 0x80) return;
        Send(b);
        _request.Add(b);
        if (_request.Count < 7) return;
        var start = _request[1] << 16 | _request[2] << 8 | _request[3];
        var end = _request[4] << 16 | _request[5] << 8 | _request[6];
        _request.Clear();
        StreamRead(start, end);
    }

    private void StreamRead(int start, int end)
    {
        var bank = -1;
        for (var address = start; address <= end && address < Image.Length;)
        {
            if (address >> 16 != bank)
            {
                bank = address >> 16;
                Packet(0, 0, 0x02, [(byte)(bank << BankShift), 0x00]);
            }
            var count = Math.Min(Math.Min(128, end - address + 1), 0x10000 - (address & 0xFFFF));
            var data = new byte[count];
            for (var i = 0; i < count; i++) data[i] = Line(Image[address + i], address + i);
            Packet((byte)(address >> 8), (byte)address, 0x00, data);
            address += count;
        }
        Packet(0, 0, 0x01, []);
    }

    private void Packet(byte field1, byte field2, byte type, byte[] data)
    {
        var sum = data.Length + field1 + field2 + type + data.Sum(d => d);
        foreach (var b in (byte[])[0x3A, (byte)data.Length, field1, field2, type, .. data, (byte)-sum, 0x0D, 0x0A])
            Send(b);
    }

    /// <summary>The 0x40 stream: <c>3A len addrH addrL type data cs</c>, a bank select (type 2) before each bank's data.</summary>
    private void Program(byte b)
    {
        _request.Add(b);
        if (_request.Count < 2 || _request.Count < _request[1] + 6) return;
        var packet = _request.ToArray();
        _request.Clear();
        if (packet[0] != 0x3A || (byte)packet[1..].Sum(x => x) != 0) return;
        var length = packet[1];
        if (packet[4] == 0x02) _bank = packet[5] >> BankShift;
        if (packet[4] != 0x00) return;
        var address = _bank << 16 | packet[2] << 8 | packet[3];
        for (var i = 0; i < length; i++) Image[address + i] = Line(packet[5 + i], address + i);
    }

    private byte Line(byte b, int address) => Is1280K ? (byte)(b ^ 0xA5 ^ (address & 0xFF)) : b;

    private void Diagnostic(byte b)
    {
        if (_identity.Count > 0)
        {
            Send(_identity.Dequeue());
            return;
        }
        _request.Add(b);
        switch (_request[0])
        {
            case 0x5A:
                Send(0xA5);
                _request.Clear();
                break;
            case 0x0F:
                Send(0x0F);
                byte[] block = [(byte)(Scc >> 8), (byte)Scc, Discernment, .. System.Text.Encoding.ASCII.GetBytes(PartNumber.PadRight(10)[..10])];
                foreach (var x in block) _identity.Enqueue(x);
                _identity.Enqueue((byte)block.Sum(x => x));
                _request.Clear();
                break;
            case 0x31 when _request.Count < 4:
                Send(b);
                break;
            case 0x31:
                var accepted = (_request[1] << 8 | _request[2]) == Scc && b == (byte)(0x31 + _request[1] + _request[2]);
                if (accepted) Resets++;
                Send(accepted ? (byte)0x06 : (byte)0x15);
                _request.Clear();
                break;
            default:
                _request.Clear();
                break;
        }
    }

    private void Send(byte b) => Output.Enqueue(b);
}
