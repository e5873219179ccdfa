using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Fetches and caches the server's model-scan rules, to be handed to the discovery service.
/// </summary>
public interface IModelScanConfigService
{
    /// <summary>
    /// Refreshes the rules from the server.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}
