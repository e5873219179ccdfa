namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// A read with nothing on the K-line: every byte of the block is one value. All-0xFF is not
/// this, it is an erased chip (<see cref="ErasedChipSignature"/>).
/// </summary>
public static class NoEcuSignature
{
    public static bool Matches(byte[] block) =>
        block.Length > 0 && block[0] != 0xFF && block.AsSpan().IndexOfAnyExcept(block[0]) < 0;
}
