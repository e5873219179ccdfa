using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// For a sweeper constructed with a fixed probe order, and for a simulator that must reflect the
/// same order — one source feeds both.
/// </summary>
public interface IProtocolSweepConfigurable
{
    /// <summary>Hand over the effective probe order — first live response wins.</summary>
    void SetProbeOrder(IReadOnlyList<ProtocolProfile> profiles);
}
