/*
 * Each method builds a new window per call and keeps no state between calls; the class holds
 * nothing but the owner lookup.
 */
using Microsoft.Win32;
using System.Windows;
using MELVARIO.Desktop.Views.Dialogs;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation of IWriteFlowUi, shared by the write commands: ConfirmWriteConsent (consent
// dialog), RunWithProgress (flash/verify progress + FlashOutcome capture), ShowSummary (result
// + optional service-email request) and PickCustomBinFile (custom tune file). Behaviour per flow
// is selected by the request/params values supplied at the call site.
public sealed class WpfWriteFlowUi : IWriteFlowUi
{
    private static Window? Owner => Application.Current?.MainWindow;

    public string? PickCustomBinFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open Custom File",
            Filter = "Tune files (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // With no main window, the picker opens unowned through the parameterless overload;
        // CheckFileExists stops it from returning a path that does not exist.
        return (Owner is not null ? dlg.ShowDialog(Owner) : dlg.ShowDialog()) == true
            ? dlg.FileName
            : null;
    }

    public bool ConfirmServiceEmailDetails(string recipient, string ecuModel, string tune) =>
        new ServiceEmailConfirmDialog(recipient, ecuModel, tune) { Owner = Owner }.ShowDialog() == true;

    public bool ConfirmRewriteAfterVerifyFailure(string mismatchDetail) =>
        RewriteAfterVerifyFailurePrompt.Ask(mismatchDetail);

    public WriteConsentResult ConfirmWriteConsent(WriteConsentRequest request)
    {
        var dlg = new WriteConsentDialog(request) { Owner = Owner };
        // The dialog result is ignored; the consent outcome and accepted items come from the
        // dialog's properties.
        dlg.ShowDialog();
        return new WriteConsentResult(dlg.Outcome, dlg.Accepted);
    }

    public async Task<Exception?> RunWithProgress(
        int binSizeBytes, bool isFirstFlash, Func<IProgress<int>, CancellationToken, Task> operation)
    {
        using var cts = new CancellationTokenSource();
        // The caller's isFirstFlash flag is passed straight to the dialog, unlike the stock-write
        // path, which fixes it to false.
        var dlg = new EcuWriteProgressDialog(cts, binSizeBytes, isFirstFlash) { Owner = Owner };
        dlg.Show();
        Exception? caught = null;
        try
        {
            // Failures come back as a value from CaptureAsync rather than being thrown, and the
            // finally block closes the dialog before that value is returned to the caller.
            caught = await FlashOutcome.CaptureAsync(
                ct => operation(new FlashPhaseProgress(dlg.Report, dlg.ReportPhase), ct),
                cts.Token);
        }
        finally
        {
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
        return caught;
    }

    public bool ShowSummary(WriteFlowSummary s)
    {
        var dlg = new WriteSummaryDialog(
            s.FlashOk, s.VerifyOk, s.Outcome, s.InstalledTune, s.EcuStatus, s.Coverage, s.Recovery,
            s.ShowSendServiceEmail) { Owner = Owner };
        dlg.ShowDialog();
        // Returns the dialog's service-email request flag, not whether the summary was accepted.
        return dlg.SendServiceEmailRequested;
    }
}
