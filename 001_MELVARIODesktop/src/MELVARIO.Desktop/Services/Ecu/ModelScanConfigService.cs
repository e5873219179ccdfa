using MELVARIO.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Hands the catalogue's detection rules to the ECU interface: the scan window and markers of
/// the first profile that carries them, and the protocols' probe order. Without a catalogue the
/// interface keeps <see cref="ModelScanOptions.Default"/>.
/// </summary>
public sealed class ModelScanConfigService(IEcuModelProtocolCatalogue catalogue, IEcuInterface ecu,
    ILogger<ModelScanConfigService> log) : IModelScanConfigService
{
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var profiles = await catalogue.AllProfilesAsync(ct);
            if (profiles.Select(p => p.Detection).FirstOrDefault(d => d is { Markers.Length: > 0 }) is { } detection
                && ecu is IModelScanConfigurable scan)
                scan.SetModelScanOptions(new ModelScanOptions(detection.WindowStartAddress, detection.WindowEndAddress, detection.Markers));
            if (ecu is IProtocolSweepConfigurable sweep)
                sweep.SetProbeOrder(await catalogue.ProbeOrderAsync(ct));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Model-scan rules unavailable; detection keeps its defaults");
        }
    }
}
