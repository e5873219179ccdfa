namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when the operator stops a flash part way through and chooses Cancel rather than
/// Resume.
///
/// It is deliberately different from an ordinary cancellation: <see cref="WriteCompleted"/>
/// tells the caller whether the image had already been fully written when the job stopped.
/// The flow needs that to word its message truthfully.
///
/// Cancelling before the write finishes is a WARNING - the ECU can no longer be trusted to
/// start. Cancelling during the read-back verify, or after it, is informational - the write
/// is intact.
/// </summary>
public sealed class EcuFlashInterruptedException : Exception
{
    /// <param name="writeCompleted">
    /// True when the whole image had been written before the job stopped. False when the ECU
    /// is only part way through its programming.
    /// </param>
    public EcuFlashInterruptedException(bool writeCompleted)
        : base(writeCompleted
            ? "Verify was cancelled — the tune was written but the read-back check did not complete. Re-flash to confirm."
            : "Flash was cancelled mid-write. The ECU may contain incomplete data — do not start the engine. Re-flash before use.")
    {
        // The message is chosen from the same flag that is stored here, so Message and
        // WriteCompleted always agree, and a handler can branch on the property and still show
        // Message unchanged.
        WriteCompleted = writeCompleted;
    }

    /// <summary>
    /// True once the ECU has been given the complete image. False when it is only part way
    /// through its programming.
    /// </summary>
    public bool WriteCompleted { get; }
}
