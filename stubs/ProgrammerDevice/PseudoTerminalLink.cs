// STAND-IN for the programmer's USB serial port on Linux: a pseudo-terminal pair whose master end
// feeds a ProgrammerStandIn, and whose slave end (PortName) the desktop opens as its COM port.
using System.Runtime.InteropServices;

namespace ProgrammerDevice;

/// <summary>
/// Serves <see cref="Device"/> on a pseudo-terminal. The link keeps a handle on the slave end
/// itself, so the desktop may close and reopen <see cref="PortName"/> (as a firmware update does)
/// without the line going down.
/// </summary>
public sealed partial class PseudoTerminalLink : IDisposable
{
    private const int OpenReadWrite = 2, NoControllingTerminal = 0x100, PollIn = 1;

    private readonly int _master, _slave;
    private readonly Thread _pump;
    private volatile bool _disposed;

    public ProgrammerStandIn Device { get; }
    public string PortName { get; }

    public PseudoTerminalLink(ProgrammerStandIn device)
    {
        Device = device;
        _master = posix_openpt(OpenReadWrite | NoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("No pseudo-terminal could be opened.");
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _slave = open(PortName, OpenReadWrite | NoControllingTerminal);
        _pump = new Thread(Pump) { IsBackground = true, Name = "programmer stand-in" };
        _pump.Start();
    }

    private void Pump()
    {
        var buffer = new byte[4096];
        var tx = new List<byte>();
        var poll = new PollFd { Fd = _master, Events = PollIn };
        while (!_disposed)
        {
            if (poll_fd(ref poll, 1, 100) <= 0) continue;
            var count = (int)read(_master, buffer, buffer.Length);
            if (count <= 0)
            {
                Thread.Sleep(10);
                continue;
            }
            tx.AddRange(buffer.Take(count));
            var reply = Device.Receive(tx).ToArray();
            if (reply.Length > 0) write(_master, reply, reply.Length);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _pump.Join();
        close(_slave);
        close(_master);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [LibraryImport("libc")] private static partial int posix_openpt(int flags);
    [LibraryImport("libc")] private static partial int grantpt(int fd);
    [LibraryImport("libc")] private static partial int unlockpt(int fd);
    [LibraryImport("libc")] private static partial IntPtr ptsname(int fd);
    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)] private static partial int open(string path, int flags);
    [LibraryImport("libc")] private static partial int close(int fd);
    [LibraryImport("libc")] private static partial nint read(int fd, byte[] buffer, nint count);
    [LibraryImport("libc")] private static partial nint write(int fd, byte[] buffer, nint count);
    [LibraryImport("libc", EntryPoint = "poll")] private static partial int poll_fd(ref PollFd fds, uint count, int timeoutMs);
}
