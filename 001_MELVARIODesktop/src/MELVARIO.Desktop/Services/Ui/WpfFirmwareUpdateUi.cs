using System.Windows;
using MELVARIO.Desktop.Views.Dialogs;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation of IFirmwareUpdateUi. Builds the FirmwareUpdateProgressDialog with its abort
// CTS and owner window, fans progress out to it, captures any failure, then allows the dialog to
// close and returns focus to the app.
public sealed class WpfFirmwareUpdateUi : IFirmwareUpdateUi
{
    private static Window? Owner => Application.Current?.MainWindow;

    /// <summary>
    /// Exceptions, including cancellation from the dialog's abort token, are returned rather than
    /// thrown, so callers must check the result.
    /// </summary>
    public async Task<Exception?> RunWithProgress(
        Func<IProgress<int>, CancellationToken, Task> operation)
    {
        Exception? failure = null;
        using var cts = new CancellationTokenSource();
        var dlg = new FirmwareUpdateProgressDialog(cts) { Owner = Owner };
        // Show, not ShowDialog, so the operation runs while the dialog stays up.
        dlg.Show();
        try
        {
            await operation(new Progress<int>(dlg.Report), cts.Token);
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // Runs in finally so the dialog closes whether the operation completes, throws or is
            // aborted. AllowClose comes before the close call.
            dlg.AllowClose();
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
        return failure;
    }
}
