namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when the flash completed but the read-back does not confirm the image.
///
/// Two shapes, deliberately not collapsed into one message:
/// <c>"ECU verify failed at 0x…"</c> is a byte differing from the image, and the second
/// shape is the re-read itself being interrupted. The second is not a mismatch and must not
/// be worded as one, and says plainly that the write could not be checked.
/// </summary>
public sealed class EcuVerifyFailedException : Exception
{
    /// <summary>
    /// The address is padded to six hex digits, so 0x1234 prints as 0x001234. Larger addresses
    /// print in full.
    /// </summary>
    public EcuVerifyFailedException(uint address, byte expected, byte actual)
        : base(
            $"ECU verify failed at 0x{address:X6}: expected 0x{expected:X2}, read back 0x{actual:X2}. " +
            "The bin was not written correctly. Do not start the engine. Retry the flash.")
    {
    }

    /// <summary>
    /// The after-verify read was interrupted before it could finish. The flash itself had
    /// already reported success, so this is NOT a mismatch and must not be worded as one -
    /// the operator still needs to know the write could not be confirmed.
    /// </summary>
    public EcuVerifyFailedException(Exception interruption)
        : base(
            "The ECU was written, but the read-back that verifies it was interrupted before it " +
            $"finished ({interruption.Message}). The write could not be verified. Do not start the engine.",
            interruption)
    {
    }
}
