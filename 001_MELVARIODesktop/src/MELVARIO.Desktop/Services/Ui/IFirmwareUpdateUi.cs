namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Shows a firmware update operation as a modal progress dialog with no close or cancel button,
/// because an update, like a flash, can't be safely interrupted midway.
/// </summary>
public interface IFirmwareUpdateUi
{
    /// <summary>
    /// Runs <paramref name="operation"/> with a progress callback bound to the open dialog, and
    /// closes it once the operation finishes, whether it succeeds or throws.
    /// Returns the operation's exception (null on success, non-null on failure).
    /// </summary>
    Task<Exception?> RunWithProgress(Func<IProgress<int>, CancellationToken, Task> operation);
}
