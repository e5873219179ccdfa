using MELVARIO.Shared;

namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Each prompt is one independent question with its own default-safe answer — none is treated as
/// "already answered" by another, since each one genuinely authorises a different thing.
/// </summary>
public interface IWriteFlowUi
{
    /// <summary>
    /// The verify still didn't match after a retry — shows the detail and asks whether to rewrite.
    /// </summary>
    bool ConfirmRewriteAfterVerifyFailure(string mismatchDetail);

    /// <summary>Opens the operator's own file picker for their own local bin.</summary>
    string? PickCustomBinFile();

    /// <summary>Names the recipient, ECU model and tune in the "will email" step.</summary>
    bool ConfirmServiceEmailDetails(string recipient, string ecuModel, string? tune);

    /// <summary>The write-consent dialog.</summary>
    WriteConsentResult ConfirmWriteConsent(WriteConsentRequest request);

    /// <summary>
    /// Runs an ECU operation with a byte-progress window sized to <paramref name="binSizeBytes"/>.
    /// </summary>
    /// <param name="isFirstFlash">Whether this is the device's first flash.</param>
    Task<Exception?> RunWithProgress(int binSizeBytes, bool isFirstFlash, Func<IProgress<int>, CancellationToken, Task> operation);

    /// <summary>
    /// Shows the outcome with its full detail. True when the operator chose "Submit now" (the caller
    /// runs the submission), false otherwise.
    /// </summary>
    bool ShowSummary(WriteFlowSummary summary);
}
