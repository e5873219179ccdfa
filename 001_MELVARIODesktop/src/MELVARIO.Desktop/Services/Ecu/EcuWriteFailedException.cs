namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when the programmer stops in the middle of a write.
/// <para>
/// Once a write has begun the ECU cannot be assumed to hold the previous image, so the
/// message has to say so rather than imply a retry is a clean recovery.
/// </para>
/// </summary>
public sealed class EcuWriteFailedException : Exception
{
    /// <summary>
    /// The warning text is fixed, so the programmer's own wording can never replace it. That
    /// wording goes to Detail instead.
    /// </summary>
    public EcuWriteFailedException(string detail, Exception inner)
        : base(
            "The write did not complete and the ECU may contain incomplete data. Do not start the engine.",
            inner)
    {
        Detail = detail;
    }

    /// <summary>
    /// This is the programmer-side explanation, kept apart from the operator-facing Message.
    /// </summary>
    public string Detail { get; }
}
