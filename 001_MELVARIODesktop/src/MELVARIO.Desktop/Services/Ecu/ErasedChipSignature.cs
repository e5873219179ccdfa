namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The data-byte signature of an erased chip.
///
/// An erased unit answers the programmer normally yet reports NO part number, NO serial and
/// NO licence key. That state is what a previous write leaves behind when it does not finish:
/// it gets as far as the erase and then stops.
///
/// It is named and kept separate from every genuine failure so that it reads as
/// "erased - re-flash it", not as an unexplained failure.
/// </summary>
public static class ErasedChipSignature
{
    /// <summary>
    /// What the operator is told. Besides explaining the read, it stops the operator from
    /// treating the unit as new and issuing a second licence for it.
    /// </summary>
    public const string OperatorMessage =
        "This ECU is ERASED: it reports no part number, no serial and no licence key.\n\n" +
        "That is the state a previous write leaves behind when it did not complete: it stopped " +
        "after the erase and before the image finished. The unit answers the programmer normally, " +
        "but everything identifying it is gone.\n\n" +
        "It is NOT a new unit, and it is NOT an unsupported model. Do not submit it to Talbetro as " +
        "an unknown ECU, and do not run a New Flash: that would issue a SECOND licence key for a " +
        "unit that already has one, and spend another credit.\n\n" +
        "Re-flash it with the tune and licence it was being written with. If that is not known, " +
        "the flash log held by Talbetro records the licence key of the write that was interrupted.";

    /// <summary>
    /// The terse line for the log.
    /// </summary>
    public const string LogMessage = "ECU serial region reads all-0xFF - the chip is erased, so a previous write did not complete.";

    /// <summary>
    /// Whether a serial/licence region is all 0xFF - i.e. holds no data at all.
    ///
    /// An EMPTY region does not match, because a region that cannot be measured must not be
    /// reported as erased.
    /// </summary>
    public static bool Matches(ReadOnlySpan<byte> region)
    {
        // An empty read would otherwise pass the loop below vacuously and be reported as erased.
        if (region.IsEmpty)
        {
            return false;
        }

        // Any single byte other than 0xFF means data is present. FF FF FF matches, while FF 00 FF
        // fails at the second byte.
        foreach (var b in region)
        {
            if (b != 0xFF)
            {
                return false;
            }
        }

        return true;
    }

}
