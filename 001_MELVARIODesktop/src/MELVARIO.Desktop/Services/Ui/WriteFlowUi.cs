namespace MELVARIO.Desktop.Services.Ui;

using System.Threading;
using System.Threading.Tasks;

/// <summary>Result of the guided read + submit step (email notes).</summary>
public sealed record ReadAndSubmitOutcome(string? Notes);

/// <summary>Result of the unknown-ECU identification dialog (spec: reported model + best-guess seed).</summary>
public sealed record IdentifyUnknownOutcome(string? ReportedModelNumber, Guid? SuggestedEngineId, Guid? SuggestedEcuModelId, string? Notes);

/// <summary>Result of the direct-write dialog (no account / no policy): the single .bin source.</summary>
public sealed record DirectWriteOutcome(Guid? SelectedBinFileId, string? LocalBinPath, Guid? EcuModelId, int? SelectedModelBinSize);

/// <summary>Result of the customer edit form (bridge / calibrator account edit).</summary>
public sealed record EditCustomerOutcome(string FirstName, string LastName, string Email);

/// <summary>The .bin chosen for DEVMODE test writes, plus whether it targets real hardware.</summary>
public sealed record DevBinSelection(byte[] Bytes, bool UseHardware = false);

/// <summary>Result of an interactive CIAM sign-in.</summary>
public sealed record CiamSignInResult(string Email);

/// <summary>One-screen post-run summary for the in-app (Easy Flashing Admin) stock return.</summary>
public sealed record StockWriteSummary(
    bool FlashOk, bool VerifyOk, string Outcome, string InstalledTune, string EcuStatus,
    IReadOnlyList<string> Coverage, string? Recovery, bool ShowSendServiceEmail)
{
    /// <summary>
    /// Both steps must pass for the run to count as a success. A flash that completed but failed
    /// verification is still a failure, so the summary can show the failure path and the
    /// service-email option.
    /// </summary>
    public bool Success => FlashOk && VerifyOk;
}

/// <summary>
/// The operator-facing surface of the guided write flow (Track A.4). The sequencer
/// (<see cref="MELVARIO.Desktop.Services.WriteFlowService"/>) owns the business rules —
/// OBD session, guide, backend calls/events, stock-safety flow; every implementation of this
/// interface is ONLY interaction + progress display. The WPF shell implements it with dialogs /
/// the progress window; the future headless path auto-accepts inside a consent block (or
/// a console prompt implements it).
/// </summary>
public interface IStockWriteUi
{
    /// <summary>
    /// Which tune to flash back to stock — the installed tune (default) or the factory
    /// original (<paramref name="foreignOwnerName"/> non-null = the other account's name).
    /// Null = cancelled.
    /// </summary>
    string? ConfirmReturnToStock(string ecuModel, string engine, string installedTune, string? foreignOwnerName);

    /// <summary>
    /// Both confirmations return plain booleans, so each implementation decides how a dismissed
    /// dialog maps to true or false.
    /// </summary>
    bool ConfirmFlashToStock(string ecuModel, string engine, string installedTune);
    /// <summary>
    /// mismatchDetail is the verification mismatch text, passed to the operator before asking
    /// whether to write again.
    /// </summary>
    bool ConfirmRewriteAfterVerifyFailure(string mismatchDetail);

    /// <summary>Collect the stock-write consent waivers (supercharged acknowledgment etc.).</summary>
    List<(string Type, string Body)>? CollectStockWriteWaivers(bool currentTuneIsSupercharged);

    /// <summary>
    /// Run <paramref name="operation"/> with a progress indicator sized by <paramref name="binSizeBytes"/>;
    /// returns the exception it threw (null on success).
    /// </summary>
    Task<Exception?> RunWithProgress(int binSizeBytes, Func<IProgress<int>, CancellationToken, Task> operation);

    /// <summary>
    /// Same as <see cref="RunWithProgress(int, Func{IProgress{int}, CancellationToken, Task})"/>
    /// but for the read path (which can't pre-allocate a percentage). The progress window
    /// shows an indeterminate bar with the bytes-read counter ticking up; the percentage
    /// still flows through the IProgress for callers that pipe it elsewhere (e.g. the
    /// cloud /read/begin init).
    /// </summary>
    Task<Exception?> RunReadWithProgress(Func<IProgress<int>, CancellationToken, Task> operation);

    /// <summary>
    /// Easy Flashing Admin post-run screen: success or failure, plus the "send service
    /// email" step. Returns true when the operator asked for the service email so the
    /// shell can jump to the read step (which collects + submits the log).
    /// </summary>
    bool ShowStockWriteSummary(StockWriteSummary summary);

    /// <summary>Confirm recipient + write facts after an Easy Flashing Admin flow (updated on resend).</summary>
    bool ConfirmServiceEmailDetails(string recipient, string ecuModel, string tune);

    /// <summary>
    /// Collect the section-scoped write consent. By default this wraps
    /// <see cref="CollectStockWriteWaivers"/>: waivers returned = confirmed, null = cancelled.
    /// </summary>
    WriteConsentResult CollectStockWriteConsent(bool currentTuneIsSupercharged, WriteConsentOwner? owner, string proceedLabel, IReadOnlyCollection<string> alreadyAccepted)
    {
        // The default implementation ignores owner, proceedLabel and alreadyAccepted and asks for
        // every waiver each time. An implementation that needs section-scoped consent, such as
        // skipping waivers the operator has already accepted, must override this method.
        var waivers = CollectStockWriteWaivers(currentTuneIsSupercharged);
        // Only null means the operator cancelled. An empty waiver list still counts as confirmed,
        // because a tune that needs no waivers has nothing to acknowledge.
        if (waivers != null)
            return new WriteConsentResult(WriteConsentOutcome.Confirmed, waivers);
        return WriteConsentResult.Cancelled();
    }
}
