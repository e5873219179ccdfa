/*
 * Answers each frame synchronously: Send records a copy and queues the reply bytes that respond
 * returns, and Recv hands them out in order.
 */
using DiagProtocol;

namespace MELVARIO.Tests.Diag;

/// <summary>A test line: each sent frame is answered at once by <c>respond</c>.</summary>
internal sealed class ScriptPhy(Func<byte[], byte[]> respond) : I_UT_PHY
{
    private readonly Queue<byte> _rx = new();
    public List<byte[]> Sent { get; } = new();
    public bool Opened { get; set; } = true;

    public bool AsyncSupported => true;
    public bool Open(object openDetail) => Opened = true;
    public void Close() => Opened = false;
    public bool IsOpen() => Opened;
    public bool PortClosed() => !Opened;
    public string ConnectionSpeed() => "";
    public string ComPortName() => "script";
    public void Flush() => _rx.Clear();

    public bool Send(byte[] txData, int length)
    {
        var frame = txData[..length];
        Sent.Add(frame);
        foreach (var b in respond(frame)) _rx.Enqueue(b);
        return true;
    }

    public bool Recv(byte[] rxData, int length)
    {
        // A read takes its whole length at once; with fewer bytes queued it fails and consumes
        // nothing, which is how the tests produce an empty reply.
        if (_rx.Count < length) return false;
        for (var i = 0; i < length; i++) rxData[i] = _rx.Dequeue();
        return true;
    }

    public Task<bool> SendAsync(byte[] txData, int length) => Task.FromResult(Send(txData, length));
    public Task<bool> RecvAsync(byte[] rxData, int length) => Task.FromResult(Recv(rxData, length));

    /// <summary>The bytes followed by their 16-bit sum, big-endian.</summary>
    public static byte[] WithSum(params byte[] bytes)
    {
        // The sum wraps at 16 bits and is appended high byte first; WithSum(1, 0, 0, 2) is 01 00
        // 00 02 00 03.
        var sum = (ushort)bytes.Sum(b => b);
        return [.. bytes, (byte)(sum >> 8), (byte)sum];
    }
}
