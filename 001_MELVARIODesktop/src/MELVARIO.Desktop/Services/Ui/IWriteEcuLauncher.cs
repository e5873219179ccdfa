namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Create only builds the view model. Showing it is up to the caller.
/// </summary>
public interface IWriteEcuLauncher
{
    /// <summary>
    /// Builds a WriteEcuViewModel from the request.
    /// </summary>
    ViewModels.WriteEcuViewModel Create(WriteEcuLaunchRequest request);
}
