// STAND-IN: an in-memory serial line between the desktop's DiagProtocol stack and the
// ProgrammerStandIn below, in place of the USB programmer's COM port.
using DiagProtocol;

namespace ProgrammerDevice;

/// <summary>
/// An <see cref="I_UT_PHY"/> whose far end is a <see cref="ProgrammerStandIn"/>: each sent frame
/// goes to the device, whose reply is queued for the following receives.
/// </summary>
public sealed class MemoryPhy(ProgrammerStandIn device) : I_UT_PHY
{
    private readonly Queue<byte> _rx = new();
    private readonly List<byte> _tx = new();
    private bool _open;
    private string _port = "";

    public ProgrammerStandIn Device { get; } = device;
    public bool AsyncSupported => true;

    public bool Open(object openDetail)
    {
        _port = openDetail?.ToString() ?? "";
        _open = !Device.Unplugged;
        return _open;
    }

    public void Close() => _open = false;
    public bool IsOpen() => _open;
    public bool PortClosed() => !_open;
    public string ConnectionSpeed() => "230400";
    public string ComPortName() => _port;

    public void Flush()
    {
        lock (_rx) _rx.Clear();
    }

    public bool Send(byte[] txData, int length)
    {
        if (!_open) return false;
        lock (_rx)
        {
            _tx.AddRange(txData.Take(length));
            foreach (var b in Device.Receive(_tx)) _rx.Enqueue(b);
        }
        return true;
    }

    public bool Recv(byte[] rxData, int length)
    {
        lock (_rx)
        {
            if (_rx.Count < length) return false;
            for (var i = 0; i < length; i++) rxData[i] = _rx.Dequeue();
            return true;
        }
    }

    public Task<bool> SendAsync(byte[] txData, int length) => Task.FromResult(Send(txData, length));
    public Task<bool> RecvAsync(byte[] rxData, int length) => Task.FromResult(Recv(rxData, length));
}
