namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>The simulator's RC reset: a supported SCC is reset, any other is refused.</summary>
public sealed class MockRcResetService : IRcResetService
{
    public async Task<RcResetOutcome> PerformAsync(ushort detectedScc, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (!RcResetSupport.IsSupported(detectedScc)) return RcResetOutcome.NotSupported(detectedScc);
        progress?.Report(50);
        await Task.Delay(200, ct);
        progress?.Report(100);
        return RcResetOutcome.Success(detectedScc);
    }
}
