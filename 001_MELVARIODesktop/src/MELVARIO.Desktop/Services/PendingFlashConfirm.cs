using MELVARIO.Shared.Dtos.Flash;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// A flash whose device-side work is already done but whose server confirmation
/// failed - the customer must try confirming again rather than start over with a fresh flash.
/// </summary>
public sealed record PendingFlashConfirm(
    WriteEcuResponse Result,
    PostVerifyRequest? PostVerify,
    FullVerifyRequest? FullVerify,
    RtsCompleteRequest? RtsComplete,
    Guid BinFileId,
    Guid ProgrammerDeviceId)
{
    /// <summary>
    /// A pending confirm counts as Return to Stock only when an RtsCompleteRequest is carried.
    /// PostVerify and FullVerify play no part in this.
    /// </summary>
    public bool IsReturnToStock => RtsComplete is not null;
}

/// <summary>
/// The server confirmation failed after the device-side write already succeeded - carries
/// the <see cref="PendingFlashConfirm"/> so the caller can list it for a later retry.
/// </summary>
public sealed class FlashConfirmFailedException : Exception
{
    public PendingFlashConfirm Pending { get; }

    /// <summary>
    /// The message is chosen by IsReturnToStock. lastError, which may be null, becomes
    /// InnerException.
    /// </summary>
    public FlashConfirmFailedException(PendingFlashConfirm pending, Exception? lastError = null)
        : base(pending.IsReturnToStock
            ? "The ECU was returned to stock and verified, but the MELVARIO server could not be contacted to complete the Return to Stock."
            : "The ECU was written and verified, but the MELVARIO server could not be contacted to complete the flash.",
            lastError)
    {
        Pending = pending;
    }
}

/// <summary>
/// An operation that was interrupted before it finished.
/// </summary>
public sealed class FlashInterruptedException : Exception
{
    /// <summary>
    /// inner must not be null: its Message is read while the base message is built.
    /// </summary>
    public FlashInterruptedException(Exception inner)
        : base($"The operation was interrupted before it finished: {inner.Message}", inner) { }
}
