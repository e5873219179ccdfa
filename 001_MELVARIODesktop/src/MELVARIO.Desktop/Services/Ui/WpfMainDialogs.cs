/*
 * Adapts each main view model request into one WPF window. It passes the call's arguments, plus
 * the injected HTTP factory, ECU service or configuration, into the dialog constructor, shows the
 * dialog, and copies its properties into an outcome record. Modal dialogs block on ShowDialog. The
 * three progress methods instead show a modeless dialog, await the caller's operation with a token
 * from a source the dialog also holds, and close the dialog in a finally block.
 */
using System.Net.Http;
using System.Windows;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Desktop.Views.Dialogs;
using Microsoft.Extensions.Configuration;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation of IMainDialogs: each method opens its modal owned by the main window and
// returns the outcome, or null when the user closed it. The ViewModel keeps the orchestration;
// it never constructs a window.
public sealed class WpfMainDialogs(
    IHttpClientFactory httpFactory,
    IEcuService ecuService,
    IConfiguration config) : IMainDialogs
{
    /// <summary>
    /// Null when there is no running application or it has no main window yet; a null owner leaves
    /// the dialog unowned rather than failing.
    /// </summary>
    private static Window? Owner => Application.Current?.MainWindow;

    public TransferInOutcome? TransferIn(
        TransferInParams p, Func<TransferRecipient>? onChangeRecipient)
    {
        var dlg = new TransferInDialog(
            httpFactory, p.NominatedAccountId, p.NominatedAccountName, p.LicenceKey,
            p.CanChangeRecipient, onChangeRecipient, p.RecipientIsPendingInline,
            p.MaterialiseRecipient)
        { Owner = Owner };
        // ShowDialog returns a nullable bool; comparing it with true treats both false and null as
        // a cancel, so only an accepted dialog yields an outcome.
        return dlg.ShowDialog() == true ? new TransferInOutcome(dlg.ResultMessage) : null;
    }

    public TransferOutOutcome? TransferOut(
        Guid licenceKey, string ecuModel, string? engine)
    {
        var dlg = new TransferOutDialog(httpFactory, licenceKey, ecuModel, engine) { Owner = Owner };
        return dlg.ShowDialog() == true
            ? new TransferOutOutcome(dlg.ViewModel.ResultMessage, dlg.ViewModel.IsPendingReview)
            : null;
    }

    public ReadAndSubmitOutcome? ReadAndSubmit(string ecuModel, string currentTune)
    {
        var dlg = new ReadAndSubmitDialog(ecuModel, currentTune) { Owner = Owner };
        return dlg.ShowDialog() == true ? new ReadAndSubmitOutcome(dlg.Notes) : null;
    }

    public IdentifyUnknownOutcome? IdentifyUnknownEcu(string? reportedModelNumber)
    {
        var dlg = new IdentifyUnknownEcuDialog(ecuService, reportedModelNumber) { Owner = Owner };
        return dlg.ShowDialog() == true
            ? new IdentifyUnknownOutcome(
                dlg.ReportedModelNumber, dlg.SuggestedEngineId, dlg.SuggestedEcuModelId, dlg.Notes)
            : null;
    }

    public DirectWriteOutcome? DirectWrite(
        Guid? programmerDeviceId, Guid? ecuModelId, string? modelNumber)
    {
        var dlg = new DirectWriteDialog(ecuService, programmerDeviceId, ecuModelId, modelNumber)
        { Owner = Owner };
        return dlg.ShowDialog() == true
            ? new DirectWriteOutcome(
                dlg.SelectedBinFileId, dlg.LocalBinPath, dlg.EcuModelId, dlg.SelectedModelBinSize)
            : null;
    }

    public EditCustomerOutcome? EditCustomer(string firstName, string lastName, string email)
    {
        var dlg = new EditCustomerDialog(firstName, lastName, email) { Owner = Owner };
        return dlg.ShowDialog() == true
            ? new EditCustomerOutcome(dlg.FirstName, dlg.LastName, dlg.Email)
            : null;
    }

    /// <summary>
    /// Returns true only when the dialog was accepted; closing it any other way counts as a
    /// decline.
    /// </summary>
    public bool ConfirmServiceEmail(
        string recipient, string ecuModel, string tune, string heading, string message) =>
        new ServiceEmailConfirmDialog(recipient, ecuModel, tune, heading, message)
        { Owner = Owner }.ShowDialog() == true;

    public DevBinSelection? PickDevBin(
        IReadOnlyList<(string Value, string Display)> defaultBins,
        bool hasBenchEcu,
        bool offerHardware,
        EcuSource current)
    {
        var dlg = new DevBinSelectDialog(defaultBins, hasBenchEcu, offerHardware, current)
        { Owner = Owner };
        return dlg.ShowDialog() == true
            ? new DevBinSelection(dlg.SelectedBinBytes, dlg.UseHardware)
            : null;
    }

    public async Task RunDetectionWithProgress(
        IEcuDetectionService detection, Func<CancellationToken, Task> operation)
    {
        using var cts = new CancellationTokenSource();
        var dlg = new EcuDetectionProgressDialog(detection, cts) { Owner = Owner };
        dlg.Show();
        try
        {
            // There is no catch here: any exception from the operation, cancellation included,
            // reaches the caller, but only after the finally block has closed the dialog.
            await operation(cts.Token);
        }
        finally
        {
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
    }

    public CiamSignInResult? MockCiamSignIn(string? prefillEmail)
    {
        var dlg = new MockCiamLoginWindow(prefillEmail) { Owner = Owner };
        // A null email from the window becomes an empty string, so an accepted sign-in always
        // carries a non-null value.
        return dlg.ShowDialog() == true ? new CiamSignInResult(dlg.Email ?? string.Empty) : null;
    }

    public void ReturnFocusToApp() => DialogFocus.ReturnToApp();

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler; without it
    /// Process.Start would try to run the text as an executable file.
    /// </summary>
    public void OpenExternalUrl(string url) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });

    public void ShowLicenceAgreement() =>
        new LicenceAgreementDialog { Owner = Owner }.ShowDialog();

    public void ShowAbout() => new AboutDialog { Owner = Owner }.ShowDialog();

    public void ShowInstallLimit(string hostName) =>
        new InstallLimitDialog(hostName, config) { Owner = Owner }.ShowDialog();

    public async Task RunVerifyWithProgress(
        string comparisonTarget, Func<IProgress<int>, CancellationToken, Task> operation)
    {
        using var cts = new CancellationTokenSource();
        var dlg = new EcuVerifyProgressDialog(cts, comparisonTarget) { Owner = Owner };
        dlg.Show();
        // Only OperationCanceledException is silenced, so a cancelled verify ends quietly while
        // any other failure still propagates once the dialog has closed.
        try
        {
            // Progress<T> posts each Report to the synchronization context that was current when
            // it was created, so when this runs on the UI thread the dialog's handler runs there
            // too.
            await operation(new Progress<int>(dlg.Report), cts.Token);
        }
        catch (OperationCanceledException) { /* user cancelled — silent */ }
        finally
        {
            DialogFocus.CloseAndReturnFocus(dlg, dlg.IsDialogClosed);
        }
    }
}
