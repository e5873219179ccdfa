using MELVARIO.Desktop.Services.Ecu.Programmer;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The remote-control reset on a real ECU, over the programmer's K-line diagnostic channel. No
/// vendor sequence stands in this code base, so it is the plainest request the rest of the code
/// can rely on: wake (0x5A, answered 0xA5), the reset request (0x31) and the two SCC bytes, each
/// echoed, then an additive checksum that the ECU answers with ACK (0x06, reset done) or NAK
/// (0x15, refused).
/// </summary>
public sealed class KlineRcResetService : IRcResetService
{
    internal const byte Wake = 0x5A, WakeReply = 0xA5, ResetRequest = 0x31, Ack = 0x06, Nak = 0x15;

    private readonly Func<IKlineDiagChannel> _channel;
    private readonly DllEcuInterface _line;
    private readonly ILogger<KlineRcResetService> _log;

    public KlineRcResetService(DllEcuInterface line, ILogger<KlineRcResetService> log)
        : this(() => new UCommsKlineDiagChannel(), line, log)
    {
    }

    internal KlineRcResetService(Func<IKlineDiagChannel> channel, DllEcuInterface line, ILogger<KlineRcResetService> log)
    {
        _channel = channel;
        _line = line;
        _log = log;
    }

    public async Task<RcResetOutcome> PerformAsync(ushort detectedScc, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (!RcResetSupport.IsSupported(detectedScc)) return RcResetOutcome.NotSupported(detectedScc);

        var channel = _channel();
        channel.Log += msg => _log.LogDebug("[RC reset] {Msg}", msg);
        try
        {
            // The whole exchange holds the programmer line's lock, as every other exchange on it does.
            return await _line.RunExclusiveAsync(() => ResetAsync(channel, detectedScc, progress, ct), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return RcResetOutcome.CommsError(ex.Message);
        }
        finally
        {
            await channel.CloseAsync(CancellationToken.None);
        }
    }

    private static async Task<RcResetOutcome> ResetAsync(IKlineDiagChannel channel, ushort detectedScc, IProgress<int>? progress, CancellationToken ct)
    {
        await channel.OpenAsync(ct);
        progress?.Report(10);
        if (await channel.ExchangeAsync(Wake, ct) != WakeReply)
            return RcResetOutcome.CommsError("the ECU did not answer the wake-up.");

        byte hi = (byte)(detectedScc >> 8), lo = (byte)detectedScc;
        foreach (var b in new[] { ResetRequest, hi, lo })
        {
            if (await channel.ExchangeAsync(b, ct) is not { } echo)
                return RcResetOutcome.CommsError("the ECU stopped answering.");
            if (echo != b)
                return RcResetOutcome.CommsError($"the ECU answered 0x{echo:X2} to 0x{b:X2}.");
        }
        progress?.Report(60);

        var verdict = await channel.ExchangeAsync((byte)(ResetRequest + hi + lo), ct);
        progress?.Report(100);
        return verdict switch
        {
            Ack => RcResetOutcome.Success(detectedScc),
            Nak => new RcResetOutcome(RcResetResult.EcuRejected, "The ECU refused the remote-control reset."),
            null => RcResetOutcome.CommsError("the ECU did not confirm the reset."),
            _ => RcResetOutcome.CommsError($"the ECU answered the reset with 0x{verdict:X2}."),
        };
    }
}
