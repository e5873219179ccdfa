using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// How a flash's tail ends ON SCREEN: normalising failures and recovering a write the server
/// could not confirm.
/// </summary>
public static class FlashOutcome
{
    public const string FlashNotCompletedTitle = "Flash Not Completed";

    private const string FlashNotCompletedRetry =
        "The ECU was written and verified, but the flash could not be completed because the MELVARIO " +
        "server could not be contacted.\n\n" +
        "RETRY: check your internet connection, then press Retry to complete the flash. The ECU is " +
        "not written again.\n\n";

    /// <summary>
    /// Shown when the server could not be reached after the ECU was already written and verified.
    /// </summary>
    public const string FlashNotCompletedMessage =
        "The ECU was written and verified, but the flash could not be completed because the MELVARIO " +
        "server could not be contacted.\n\n" +
        "RETRY: check your internet connection, then press Retry to complete the flash. The ECU is " +
        "not written again.\n\n" +
        "CANCEL: once your internet connection is restored, run Detect ECU and write the same tune " +
        "again.";

    /// <summary>Returning to stock cannot carry "the same tune" - there is no tune to re-flash.</summary>
    public const string FlashToStockNotCompletedMessage =
        "The ECU was written and verified, but the flash could not be completed because the MELVARIO " +
        "server could not be contacted.\n\n" +
        "RETRY: check your internet connection, then press Retry to complete the flash. The ECU is " +
        "not written again.\n\n" +
        "CANCEL: once your internet connection is restored, run Detect ECU and run Flash to Stock " +
        "again.";

    /// <summary>
    /// Shown when the server cannot be reached after the ECU was returned to stock and verified.
    /// </summary>
    public const string ReturnToStockNotCompletedTitle = "Return to Stock Not Completed";

    public const string ReturnToStockNotCompletedMessage =
        "The ECU was returned to stock and verified, but the Return to Stock could not be completed " +
        "because the MELVARIO server could not be contacted. The licence is still recorded against this ECU.\n\n" +
        "RETRY: check your internet connection, then press Retry to complete the Return to Stock. The ECU is " +
        "not written again.\n\n" +
        "CANCEL: Talbetro is notified automatically and will complete the Return to Stock. Do not flash this " +
        "ECU again until Talbetro confirms it is complete.";

    /// <summary>
    /// An <see cref="OperationCanceledException"/> the operator did not request is an interrupted
    /// flash like any other, not a cancel.
    /// </summary>
    public static Exception Normalize(Exception failure, CancellationToken operatorToken)
        => failure is OperationCanceledException canceled && !operatorToken.IsCancellationRequested
            ? new FlashInterruptedException(canceled)
            : failure;

    /// <summary>
    /// Awaits the flash operation and returns the failure EXACTLY as <see cref="Normalize"/> reports
    /// it (so the rebadging rule stays one rule), or <c>null</c> on success.
    /// </summary>
    public static async Task<Exception?> CaptureAsync(
        Func<CancellationToken, Task> operation, CancellationToken operatorToken)
    {
        try
        {
            // The operator token is handed to the operation, so Normalize can tell whether a
            // cancel came from the operator.
            await operation(operatorToken);
            return null;
        }
        catch (Exception ex)
        {
            // A cancel the operator asked for comes back unchanged as an
            // OperationCanceledException. Any other cancel is returned as a
            // FlashInterruptedException wrapping it.
            return Normalize(ex, operatorToken);
        }
    }

    /// <summary>
    /// Hardware verification already passed. Retries only the server confirm for as long as the
    /// user presses Retry; the ECU is not written again.
    ///
    /// <para>Returns the completed write for the caller to attach its workflow-specific follow-on,
    /// or NULL WHEN THE USER GAVE UP.</para>
    /// </summary>
    public static async Task<WriteEcuResponse?> RecoverConfirmAsync(
        FlashConfirmFailedException failed,
        IFlashService flash,
        MELVARIO.Desktop.Services.Ui.IUserPrompt prompt)
    {
        var pending = failed.Pending;
        var (title, message) = NotCompletedPrompt(pending);
        // Prompts before every attempt, including the first. Cancel on the first prompt returns
        // null without calling the server.
        while (prompt.RetryOrCancel(message, title))
        {
            // Each failed retry carries a fresh pending confirm, and the next retry uses it. Any
            // other exception escapes the loop and reaches the caller.
            try { return await flash.RetryConfirmAsync(pending); }
            catch (FlashConfirmFailedException again) { pending = again.Pending; }
        }

        return null;
    }

    /// <summary>
    /// The wording is chosen by <see cref="PendingFlashConfirm.IsReturnToStock"/>: a failed Return to
    /// Stock has no tune to re-flash, so it gets its own wording. Otherwise a post-verify for a Return
    /// to Stock selects the Flash to Stock wording.
    /// </summary>
    internal static (string Title, string Message) NotCompletedPrompt(PendingFlashConfirm pending)
    {
        // IsReturnToStock is checked first and wins over PostVerify. A missing PostVerify selects
        // the plain flash wording.
        if (!pending.IsReturnToStock)
            return pending.PostVerify?.Operation == FlashOperation.ReturnToStock
                ? (FlashNotCompletedTitle, FlashToStockNotCompletedMessage)
                : (FlashNotCompletedTitle, FlashNotCompletedMessage);

        return (ReturnToStockNotCompletedTitle, ReturnToStockNotCompletedMessage);
    }
}
