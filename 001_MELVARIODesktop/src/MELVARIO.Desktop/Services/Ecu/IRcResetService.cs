/*
 * Declares an async RC reset that runs against a detected SCC value and reports progress.
 */
using MELVARIO.Desktop.Services.Ecu.Programmer;

namespace MELVARIO.Desktop.Services.Ecu;

public interface IRcResetService
{
    Task<RcResetOutcome> PerformAsync(
        ushort detectedScc,
        IProgress<int>? progress = null,
        CancellationToken ct = default);
}
