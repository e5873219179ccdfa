using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// The outcome of checking a raw write buffer's stored checksum against the checksum
/// that the ECU model's checksum type expects.
/// </summary>
public sealed record DirectWriteChecksum(
    // False when the checksum type is unknown or the buffer could not be checked - the
    // bytes are then left as they are.
    bool Checkable,
    int? ChecksumType,
    uint? Stored,
    uint? Expected)
{
    public const string MismatchTitle = "Checksum Does Not Match";

    /// <summary>
    /// Never true when the buffer could not be checked, so an unknown type or an unreadable buffer
    /// never raises the mismatch question.
    /// </summary>
    public bool Mismatch => Checkable && Stored != Expected;

    public static DirectWriteChecksum Inspect(byte[] bin, int? checksumType)
    {
        // An absent or unrecognised type skips the check entirely. The type is still carried so
        // the result records what was asked for.
        if (checksumType is not int type || !YamahaBinChecksum.IsKnownType(type))
            return new(false, checksumType, null, null);
        try
        {
            return new(
                true,
                type,
                YamahaBinChecksum.ReadStored(bin),
                YamahaBinChecksum.Compute(bin, type));
        }
        catch (ArgumentException)
        {
            // An ArgumentException from reading or computing the checksum makes the buffer
            // uncheckable instead of failing the caller.
            return new(false, type, null, null);
        }
    }

    /// <summary>
    /// The Yes/No/Cancel question shown when the stored checksum does not match.
    /// Yes corrects it (nothing else in the file is touched); No writes as-is.
    /// </summary>
    public string MismatchQuestion(string fileName) =>
        $"The checksum stored in {fileName} does not match this ECU model's checksum type ({ChecksumType}).\n\n"
        + $"Stored in the file: 0x{Stored:X8}\nExpected for this model: 0x{Expected:X8}\n\n"
        + "An ECU written with a checksum that does not match may not run normally "
        + "(for example, it can go into limp mode).\n\n"
        + "Yes: correct the checksum and write. Nothing else in the file is changed.\nNo: write the file as it is.\nCancel: write nothing.";
}
