/*
 * Wraps the programmer's K-line calls as a one-byte-at-a-time diagnostic channel. OpenAsync must
 * run first: it checks that the programmer is open, sets 9600 baud with transmit echo off, and
 * clears both FIFOs. Each ExchangeAsync then queues one byte and polls the receive FIFO for one
 * reply byte for up to a second, giving null on a failed write, a failed read or a timeout.
 * CloseAsync leaves the line as it is.
 */
using System.Diagnostics;

namespace MELVARIO.Desktop.Services.Ecu.Programmer;

/// <summary>
/// <see cref="IKlineDiagChannel"/> over the programmer's K-line bridge: the same baud, echo and
/// FIFO blocks <see cref="U_ECU_512K_Protocol"/> drives, one byte out and one byte back.
/// </summary>
internal sealed class UCommsKlineDiagChannel : IKlineDiagChannel
{
    private const int DiagBaud = 9600;
    private const int ReadTimeoutMs = 1000;

    public event Action<string>? Log;

    public Task OpenAsync(CancellationToken ct)
    {
        if (!UCommsMsg.IsOpen()) throw new InvalidOperationException("The programmer is not connected.");
        if (!UCommsMsg.KlineBaudrateSet(DiagBaud) || !UCommsMsg.KlineTxEchoEnSet(false))
            throw new InvalidOperationException("The programmer did not accept the K-line settings.");
        UCommsMsg.Kline_TX_fifo_reset();
        UCommsMsg.Kline_RX_fifo_reset();
        Log?.Invoke($"K-line diagnostic channel open at {DiagBaud} baud");
        return Task.CompletedTask;
    }

    public async Task<byte?> ExchangeAsync(byte tx, CancellationToken ct)
    {
        if (!UCommsMsg.Write_Kline_Usart_TX_Q([tx], 1)) return null;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ReadTimeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            // The pending count is read only after the status query succeeds, and a byte is taken
            // only when one is waiting.
            if (UCommsMsg.Kline_RX_fifo_status_get() && UCommsMsg.kline_rx_fifo_status.pend > 0)
            {
                var rx = new byte[1];
                if (!UCommsMsg.Read_Kline_Usart_RX_Q(rx, 1)) return null;
                Log?.Invoke($"tx 0x{tx:X2} rx 0x{rx[0]:X2}");
                return rx[0];
            }
            // Cancellation during this wait throws instead of returning null, as the check at the
            // top of the loop does.
            await Task.Delay(5, ct);
        }
        Log?.Invoke($"tx 0x{tx:X2} rx none");
        return null;
    }

    public Task CloseAsync(CancellationToken ct) => Task.CompletedTask;
}
