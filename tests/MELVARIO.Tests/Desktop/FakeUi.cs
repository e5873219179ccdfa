/*
 * A scripted operator for desktop tests: one object serves as the UI dispatcher and as every
 * dialog seam the view models call. Prompts and summaries are recorded in call order, and answers
 * come from properties the test sets before acting. Dispatcher calls run inline on the caller's
 * thread. Progress runners call the operation at once, with a `Progress<int>` nothing listens to
 * and `CancellationToken.None`. Consent and stock-write confirmations accept. A test arranges
 * answers, runs a command, then asserts on `Shown`, `LastMessage`, the summary lists or the
 * captured values.
 */
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Tests.Desktop;

/// <summary>The operator, for tests: every UI seam, answering as told and recording what it was shown.</summary>
internal sealed class FakeUi : IUiDispatcher, IUserPrompt, IStockWriteUi, INominationUi, IMainDialogs, IFirmwareUpdateUi, IWriteFlowUi
{
    /// <summary>
    /// Confirm, Choose, Inform, RetryOrCancel and ConfirmRewriteAfterVerifyFailure each append
    /// (title, message) here. ConfirmServiceEmail does not.
    /// </summary>
    public List<(string Title, string Message)> Shown { get; } = new();
    public List<WriteFlowSummary> Summaries { get; } = new();
    public List<StockWriteSummary> StockSummaries { get; } = new();
    /// <summary>
    /// Confirm passes the message here, and ConfirmServiceEmail passes the recipient. The default
    /// accepts everything, so a test sets `_ =&gt; false` to decline.
    /// </summary>
    public Func<string, bool> Confirms { get; set; } = _ => true;
    public PromptChoice Choice { get; set; } = PromptChoice.Yes;
    public bool Retry { get; set; }
    public string MockEmail { get; set; } = "";
    /// <summary>
    /// Stays null until ShowInstallLimit runs, so null means the install-limit dialog never
    /// appeared.
    /// </summary>
    public string? InstallLimitShownFor { get; private set; }
    public string? OpenedUrl { get; private set; }
    public DevBinSelection? DevBin { get; set; }
    public bool RewriteAfterVerifyFailure { get; set; }
    public NominateOwnerResponse? Nomination { get; set; }

    /// <summary>
    /// Gives "" instead of throwing when nothing was shown, so string assertions fail with a
    /// readable value.
    /// </summary>
    public string LastMessage => Shown.Count == 0 ? "" : Shown[^1].Message;

    // ── IUiDispatcher: everything runs inline ──
    public bool IsAvailable => true;
    public void Invoke(Action action) => action();
    /// <summary>
    /// Blocks until the task finishes. GetAwaiter().GetResult() rethrows the task's own exception
    /// rather than an AggregateException.
    /// </summary>
    public void Invoke(Func<Task> action) => action().GetAwaiter().GetResult();
    /// <summary>
    /// The action has already run when the completed task is returned, so its exceptions reach the
    /// caller synchronously.
    /// </summary>
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public void Shutdown() { }

    // ── IUserPrompt ──
    public bool Confirm(string message, string title, PromptSeverity? severity = null) { Shown.Add((title, message)); return Confirms(message); }
    public PromptChoice Choose(string message, string title) { Shown.Add((title, message)); return Choice; }
    public void Inform(string message, string title, PromptSeverity severity = PromptSeverity.Info) => Shown.Add((title, message));
    public bool RetryOrCancel(string message, string title) { Shown.Add((title, message)); return Retry; }

    // ── IStockWriteUi ──
    public string? ConfirmReturnToStock(string ecuModel, string engine, string installedTune, string? foreignOwnerName) =>
        "I confirm this ECU is to be returned to stock";
    public bool ConfirmFlashToStock(string ecuModel, string engine, string installedTune) => true;
    /// <summary>
    /// Recorded under the title "Rewrite?". The answer defaults to false, so a rewrite is declined
    /// unless the test opts in.
    /// </summary>
    public bool ConfirmRewriteAfterVerifyFailure(string mismatchDetail) { Shown.Add(("Rewrite?", mismatchDetail)); return RewriteAfterVerifyFailure; }
    public List<(string Type, string Body)>? CollectStockWriteWaivers(bool currentTuneIsSupercharged) =>
        WriteWaiversFor(currentTuneIsSupercharged);
    /// <summary>
    /// Always Confirmed with the stock waivers; owner, proceedLabel and alreadyAccepted are
    /// ignored.
    /// </summary>
    public WriteConsentResult CollectStockWriteConsent(bool currentTuneIsSupercharged, WriteConsentOwner? owner, string proceedLabel,
        IReadOnlyCollection<string> alreadyAccepted) => new(WriteConsentOutcome.Confirmed, WriteWaiversFor(currentTuneIsSupercharged));
    /// <summary>
    /// The result is whatever FlashOutcome.CaptureAsync gives back for the operation.
    /// </summary>
    public Task<Exception?> RunWithProgress(int binSizeBytes, Func<IProgress<int>, CancellationToken, Task> operation) =>
        FlashOutcome.CaptureAsync(ct => operation(new Progress<int>(), ct), CancellationToken.None);
    /// <summary>
    /// Turns a failure into a returned exception instead of a thrown one; success returns null.
    /// </summary>
    public async Task<Exception?> RunReadWithProgress(Func<IProgress<int>, CancellationToken, Task> operation)
    {
        try { await operation(new Progress<int>(), CancellationToken.None); return null; }
        catch (Exception ex) { return ex; }
    }
    /// <summary>
    /// Records the summary and returns false for every summary.
    /// </summary>
    public bool ShowStockWriteSummary(StockWriteSummary summary) { StockSummaries.Add(summary); return false; }
    public bool ConfirmServiceEmailDetails(string recipient, string ecuModel, string? tune) => true;

    /// <summary>
    /// Both stock-write waiver methods return this projection of WriteWaivers.StockWriteWaivers to
    /// (AckType, Body) pairs.
    /// </summary>
    private static List<(string Type, string Body)> WriteWaiversFor(bool supercharged) =>
        WriteWaivers.StockWriteWaivers(supercharged).Select(w => (w.AckType, w.Body)).ToList();

    // ── INominationUi ──
    public NominateOwnerResponse? PromptNomination() => Nomination;

    // ── IMainDialogs ──
    public TransferInOutcome? TransferIn(TransferInParams p, Func<TransferRecipient?> onChangeRecipient) => null;
    public TransferOutOutcome? TransferOutResult { get; set; }
    /// <summary>
    /// Answers with whatever the test put in TransferOutResult, null by default.
    /// </summary>
    public TransferOutOutcome? TransferOut(Guid licenceKey, string? ecuModel, string? engine) => TransferOutResult;
    public ReadAndSubmitOutcome? ReadAndSubmit(string ecuModel, string? currentTune) => new("Submitted by a test.");
    public IdentifyUnknownOutcome? IdentifyUnknownEcu(string? reportedModelNumber) => null;
    public DirectWriteOutcome? DirectWrite(Guid? programmerDeviceId, Guid? ecuModelId, string? modelNumber) => null;
    public EditCustomerOutcome? EditCustomer(string firstName, string lastName, string? email) => null;
    /// <summary>
    /// Only the recipient is passed to Confirms, and nothing is recorded, so ScreenTests checks the
    /// store rather than Shown.
    /// </summary>
    public bool ConfirmServiceEmail(string recipient, string ecuModel, string? tune, string heading, string message) => Confirms(recipient);
    public DevBinSelection? PickDevBin(IReadOnlyList<(string Value, string Display)> defaultBins, bool hasBenchEcu, bool offerHardware, EcuSource current) => DevBin;
    public Task RunDetectionWithProgress(IEcuDetectionService detection, Func<CancellationToken, Task> operation) => operation(CancellationToken.None);
    public Task RunVerifyWithProgress(string? comparisonTarget, Func<IProgress<int>, CancellationToken, Task> operation) =>
        operation(new Progress<int>(), CancellationToken.None);
    /// <summary>
    /// With MockEmail left at "", sign-in receives an empty email.
    /// </summary>
    public CiamSignInResult MockCiamSignIn(string prefillEmail) => new(MockEmail);
    public void OpenExternalUrl(string url) => OpenedUrl = url;
    public void ReturnFocusToApp() { }
    public void ShowLicenceAgreement() { }
    public void ShowAbout() { }
    public void ShowInstallLimit(string hostName) => InstallLimitShownFor = hostName;

    // ── IFirmwareUpdateUi ──
    public Task<Exception?> RunWithProgress(Func<IProgress<int>, CancellationToken, Task> operation) =>
        FlashOutcome.CaptureAsync(ct => operation(new Progress<int>(), ct), CancellationToken.None);

    // ── IWriteFlowUi ──
    public string? PickCustomBinFile() => null;
    /// <summary>
    /// Accepts every consent item, echoing each item's type and body back.
    /// </summary>
    public WriteConsentResult ConfirmWriteConsent(WriteConsentRequest request) =>
        new(WriteConsentOutcome.Confirmed, request.Items.Select(i => (i.Type, i.Body)).ToList());
    /// <summary>
    /// isFirstFlash is ignored: the call goes to the stock-write overload.
    /// </summary>
    public Task<Exception?> RunWithProgress(int binSizeBytes, bool isFirstFlash, Func<IProgress<int>, CancellationToken, Task> operation) =>
        RunWithProgress(binSizeBytes, operation);
    /// <summary>
    /// Summaries get one entry per finished write, so `Assert.Single` proves a write ran exactly
    /// once.
    /// </summary>
    public bool ShowSummary(WriteFlowSummary summary) { Summaries.Add(summary); return false; }
}
