using System;

namespace MELVARIO.Shared.Ecu;

/// <summary>
/// The byte order a bin carries MELVARIOBaseId in — Talbetro_Guid_Standard.md sec. 9:
/// big-endian, first byte at the lowest offset.
/// </summary>
public static class BinGuidCodec
{
    /// <summary>
    /// The size of the field on the bin: the 16 bytes of a GUID.
    /// </summary>
    public const int Length = 16;

    /// <summary>
    /// A Guid as the 16 bytes the bin holds.
    ///
    /// Little endian is the Windows layout and the wrong one here: reversed, the bin reads
    /// 26DA5479-E93C-476F-9D15-A202B4B2FC63 for 7954DA26-3CE9-6F47-9D15-A202B4B2FC63.
    /// </summary>
    /// <param name="value">The Guid in .NET byte order.</param>
    public static byte[] ToChipBytes(Guid value) => value.ToByteArray(bigEndian: true);

    /// <summary>
    /// The Guid behind the 16 bytes on the chip, or false when the span will not
    /// fit one rather than throwing — so a caller reading a manifest can say
    /// there is no Guid instead of reporting a server fault.
    /// </summary>
    /// <param name="chipBytes">Sixteen bytes, first byte at the lowest offset.</param>
    /// <param name="value">The Guid, when there is one.</param>
    public static bool TryFromChipBytes(ReadOnlySpan<byte> chipBytes, out Guid value)
    {
        // A span of any other length, empty included, gives false with value left at default(Guid)
        // instead of throwing. The Guid span constructor throws on anything but 16 bytes.
        if (chipBytes.Length != Length)
        {
            value = default;
            return false;
        }
        // bigEndian: true matches ToChipBytes, so bytes written by ToChipBytes read back as the
        // same Guid.
        value = new Guid(chipBytes, bigEndian: true);
        return true;
    }
}
