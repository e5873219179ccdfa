using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// For a scan gate built once per process, passed configuration once.
/// </summary>
public interface IModelScanConfigurable
{
    /// <summary>
    /// Meant to be called once, before the first backend is built.
    /// </summary>
    void SetModelScanOptions(ModelScanOptions options);
}
