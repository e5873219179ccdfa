/*
 * Forwards each RC reset to the simulated service when source.Current is Simulated and to the
 * hardware service otherwise, choosing afresh on every call.
 */
namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>The RC reset of whichever source <see cref="IEcuSourceService"/> names.</summary>
public sealed class SwitchingRcResetService(IEcuSourceService source, IRcResetService hardware, IRcResetService simulated) : IRcResetService
{
    public Task<RcResetOutcome> PerformAsync(ushort detectedScc, IProgress<int>? progress = null, CancellationToken ct = default) =>
        (source.Current == EcuSource.Simulated ? simulated : hardware).PerformAsync(detectedScc, progress, ct);
}
