namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Converting between an MELVARIO licence key and the bytes/hex the chip reads
/// back from the bin. The byte layout is the one <c>BinGuidCodec</c> writes;
/// the hex form is those bytes as a lower-case 32-character string.
/// </summary>
public static class LicenceKeyCodec
{
    /// <summary>Raw byte length of a licence key.</summary>
    public const int KeyLength = 16;

    /// <summary>Hex string length of a serialised licence key.</summary>
    public const int HexLength = 32;

    /// <summary>
    /// The licence key as the byte buffer the chip's programming routine writes.
    /// </summary>
    public static byte[] ToChipBytes(Guid licenceKey) => BinGuidCodec.ToChipBytes(licenceKey);

    /// <summary>
    /// The licence key as the lower-case 32-character hex string of
    /// <see cref="ToChipBytes"/>.
    /// </summary>
    public static string ToChipHex(Guid licenceKey) =>
        Convert.ToHexString(ToChipBytes(licenceKey)).ToLowerInvariant();

    /// <summary>
    /// Parses the region read back from a bin into the Guid it holds — the
    /// inverse of <see cref="ToChipBytes"/>.
    /// </summary>
    public static bool TryFromChipBytes(ReadOnlySpan<byte> chipBytes, out Guid licenceKey) =>
        BinGuidCodec.TryFromChipBytes(chipBytes, out licenceKey);

    /// <summary>
    /// Parses a chip-reported hex string back into a Guid, strictly: it must be
    /// exactly <see cref="HexLength"/> hex characters and be accepted by
    /// <see cref="TryFromChipBytes"/>.
    /// </summary>
    public static bool TryFromChipHex(string? hex, out Guid licenceKey)
    {
        // licenceKey is Guid.Empty on every false return, so callers never see a partly decoded
        // value.
        licenceKey = Guid.Empty;
        if (hex is null || hex.Length != HexLength) return false;

        byte[] data;
        try
        {
            // Convert.FromHexString accepts either case, so upper-case hex parses here even though
            // ToChipHex always writes lower-case.
            data = Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return false; // odd length is unreachable (length checked) but invalid hex is reachable
        }

        // 32 hex characters decode to exactly KeyLength (16) bytes; any further check is
        // BinGuidCodec's.
        return TryFromChipBytes(data, out licenceKey);
    }
}
