using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>Which ECUs take a remote-control reset: the SCCs of the diagnostic profile.</summary>
public static class RcResetSupport
{
    public static bool IsSupported(ushort scc) => ProtocolParameterSeed.YamahaRcResetSccs.Contains(scc);
}
