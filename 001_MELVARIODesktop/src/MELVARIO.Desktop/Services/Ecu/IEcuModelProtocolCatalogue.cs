using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// A thin seam over the model->profile table, so the sweeper, the simulator, and the UI
/// can be tested without reading a real embedded resource.
/// </summary>
public interface IEcuModelProtocolCatalogue
{
    /// <summary>
    /// The profile for an ECU model, or an unknown profile when the model isn't in the table.
    /// </summary>
    Task<ProtocolProfile> ProfileForAsync(string binEcuModelNumber, CancellationToken ct = default);

    /// <summary>
    /// The sweeper's probe order, first-live-wins.
    /// </summary>
    Task<IReadOnlyList<ProtocolProfile>> ProbeOrderAsync(CancellationToken ct = default);

    /// <summary>
    /// All profiles for the dev bench.
    /// </summary>
    Task<IReadOnlyList<ProtocolProfile>> AllProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// The base id that best matches this <c>binEcuModelNumber</c>, or null when unknown.
    /// </summary>
    Task<int?> MelvarioBaseIdForAsync(string binEcuModelNumber, CancellationToken ct = default);
}
