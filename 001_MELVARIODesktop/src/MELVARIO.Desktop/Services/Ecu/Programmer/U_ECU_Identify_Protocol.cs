namespace MELVARIO.Desktop.Services.Ecu.Programmer;

/// <summary>
/// The ECU's own identity block (YDIS, block 0x0F) over the K-line diagnostic channel. No wire
/// description stands in the code base, so it is the plainest exchange its callers rely on:
/// wake (0x5A, answered 0xA5), the block request 0x0F (echoed), then fourteen poll bytes (0x00)
/// clock out the block: SCC (big-endian), discernment, a 10-character part number and an additive
/// checksum of the thirteen bytes before it.
/// </summary>
internal sealed class U_ECU_Identify_Protocol
{
    private const byte BlockRequest = 0x0F, Poll = 0x00;

    private readonly Func<IKlineDiagChannel> _channel;

    public U_ECU_Identify_Protocol() : this(() => new UCommsKlineDiagChannel()) { }

    internal U_ECU_Identify_Protocol(Func<IKlineDiagChannel> channel) => _channel = channel;

    public event Action<string>? Log;

    public sealed record Result(ushort? Scc, byte? Discernment, string? PartNumber);

    public async Task<Result> RunAsync(CancellationToken ct)
    {
        var channel = _channel();
        channel.Log += msg => Log?.Invoke(msg);
        await channel.OpenAsync(ct);
        try
        {
            if (await channel.ExchangeAsync(KlineRcResetService.Wake, ct) != KlineRcResetService.WakeReply)
                throw new InvalidOperationException("the ECU did not answer the wake-up");
            if (await channel.ExchangeAsync(BlockRequest, ct) != BlockRequest)
                throw new InvalidOperationException("the ECU did not accept the identity request");
            var block = new byte[14];
            for (int i = 0; i < block.Length; i++)
                block[i] = await channel.ExchangeAsync(Poll, ct) ?? throw new InvalidOperationException("the identity block stopped short");
            byte sum = 0;
            for (int i = 0; i < 13; i++) sum += block[i];
            if (sum != block[13]) throw new InvalidOperationException("the identity block failed its checksum");
            var part = System.Text.Encoding.ASCII.GetString(block, 3, 10).TrimEnd('\0', ' ', (char)0xFF);
            return new Result((ushort)(block[0] << 8 | block[1]), block[2], part.Length == 0 ? null : part);
        }
        finally
        {
            await channel.CloseAsync(CancellationToken.None);
        }
    }
}
