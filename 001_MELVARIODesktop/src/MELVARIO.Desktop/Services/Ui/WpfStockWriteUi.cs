/*
 * Drives the stock-write and revert prompts: stock confirmations, a consent step built from the
 * stock waiver list, modeless write and read progress windows, and a summary that can request a
 * service email. The progress methods give the caller's operation a progress sink and a token
 * whose source the dialog also holds. They then return any failure as a value instead of throwing
 * it.
 */
using System.Windows;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Desktop.Views.Dialogs;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation of IStockWriteUi. Builds the stock-write / revert dialogs — ReturnToStockDialog,
// FlashToStockDialog, WriteConsentDialog, EcuWriteProgressDialog and WriteSummaryDialog.
public sealed class WpfStockWriteUi : IStockWriteUi
{
    private static Window? Owner => Application.Current?.MainWindow;

    public string? ConfirmReturnToStock(
        string ecuModel, string? engine, string? installedTune, string? foreignOwnerName)
    {
        var dlg = new ReturnToStockDialog(ecuModel, engine, installedTune, foreignOwnerName)
        { Owner = Owner };
        // The dialog's displayed text is returned only on acceptance; null means the user backed
        // out.
        return dlg.ShowDialog() == true ? dlg.DisplayedText : null;
    }

    public bool ConfirmFlashToStock(string ecuModel, string? engine, string? installedTune) =>
        new FlashToStockDialog(ecuModel, engine, installedTune) { Owner = Owner }.ShowDialog() == true;

    public bool ConfirmRewriteAfterVerifyFailure(string mismatchDetail) =>
        RewriteAfterVerifyFailurePrompt.Ask(mismatchDetail);

    public List<(string Type, string Body)>? CollectStockWriteWaivers(
        bool currentTuneIsSupercharged)
    {
        var c = CollectStockWriteConsent(
            currentTuneIsSupercharged, owner: null, proceedLabel: "Write ECU",
            alreadyAccepted: Array.Empty<string>());
        // Any outcome other than Confirmed returns null; otherwise Accepted is copied into a new
        // list.
        return c.Outcome == WriteConsentOutcome.Confirmed ? c.Accepted.ToList() : null;
    }

    public WriteConsentResult CollectStockWriteConsent(
        bool currentTuneIsSupercharged, WriteConsentOwner? owner, string proceedLabel,
        IReadOnlyCollection<string> alreadyAccepted)
    {
        // alreadyAccepted lets a second dialog show what was already consented to as
        // already-acknowledged rather than asking twice.
        var items = WriteWaivers.StockWriteWaivers(currentTuneIsSupercharged)
            .Select(w => new WriteConsentItem(w.AckType, w.Title, w.Body))
            .ToList();
        var dlg = new WriteConsentDialog(
            new WriteConsentRequest(items, owner, alreadyAccepted, proceedLabel))
        { Owner = Owner };
        // The dialog's return value is ignored; the result is read from its Outcome and Accepted
        // properties instead.
        dlg.ShowDialog();
        return new WriteConsentResult(dlg.Outcome, dlg.Accepted);
    }

    public async Task<Exception?> RunWithProgress(
        int binSizeBytes, Func<IProgress<int>, CancellationToken, Task> operation)
    {
        using var cts = new CancellationTokenSource();
        // Unlike the write-flow variant, the first-flash flag is always false for this dialog.
        var dlg = new EcuWriteProgressDialog(cts, binSizeBytes, isFirstFlash: false) { Owner = Owner };
        dlg.Show();
        Exception? caught = null;
        try
        {
            // FlashPhaseProgress feeds both byte progress and phase changes into the dialog; the
            // exception CaptureAsync returns, or null, is what this method returns.
            caught = await FlashOutcome.CaptureAsync(
                ct => operation(
                    new FlashPhaseProgress(dlg.Report, dlg.ReportPhase), ct),
                cts.Token);
        }
        finally
        {
            // Restore keyboard focus to the app's main window when this progress window closes.
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
        return caught;
    }

    public async Task<Exception?> RunReadWithProgress(
        Func<IProgress<int>, CancellationToken, Task> operation)
    {
        Exception? failure = null;
        using var cts = new CancellationTokenSource();
        var dlg = new EcuReadProgressDialog(cts) { Owner = Owner };
        dlg.Show();
        // Every exception, including an OperationCanceledException from the dialog's token, is
        // caught and returned, so a cancelled read reaches the caller as a failure value rather
        // than being thrown.
        try { await operation(new Progress<int>(dlg.Report), cts.Token); }
        catch (Exception ex) { failure = ex; }
        finally
        {
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
        return failure;
    }

    public bool ShowStockWriteSummary(StockWriteSummary s)
    {
        var dlg = new WriteSummaryDialog(
            s.FlashOk, s.VerifyOk, s.Outcome, s.InstalledTune, s.EcuStatus, s.Coverage, s.Recovery,
            s.ShowSendServiceEmail) { Owner = Owner };
        dlg.ShowDialog();
        // Returns whether the user asked for a service email from the summary; the dialog's own
        // result is ignored.
        return dlg.SendServiceEmailRequested;
    }

    public bool ConfirmServiceEmailDetails(string recipient, string ecuModel, string tune) =>
        new ServiceEmailConfirmDialog(recipient, ecuModel, tune) { Owner = Owner }.ShowDialog() == true;
}
