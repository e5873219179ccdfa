namespace MELVARIO.Shared.Ecu;

/// <summary>
/// The checksum an ECU model's checksum type asks for, stored big-endian in the last four
/// bytes of the bin. No vendor algorithm stands in this code base, so the types are the
/// plainest additive sums over every byte before the stored field:
/// type 1 sums bytes, type 2 sums big-endian 16-bit words, both modulo 2^32.
/// </summary>
public static class YamahaBinChecksum
{
    private const int StoredLength = 4;

    /// <summary>True for a checksum type this class can compute.</summary>
    public static bool IsKnownType(int checksumType) => checksumType is 1 or 2;

    /// <summary>The checksum stored in the bin.</summary>
    /// <exception cref="ArgumentException">The buffer is too short or of odd length.</exception>
    public static uint ReadStored(byte[] bin)
    {
        Check(bin);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bin.AsSpan(bin.Length - StoredLength));
    }

    /// <summary>The checksum the bin should carry for <paramref name="checksumType"/>.</summary>
    /// <exception cref="ArgumentException">The buffer is unusable or the type unknown.</exception>
    public static uint Compute(byte[] bin, int checksumType)
    {
        Check(bin);
        var body = bin.AsSpan(0, bin.Length - StoredLength);
        uint sum = 0;
        switch (checksumType)
        {
            case 1:
                foreach (var b in body) sum += b;
                return sum;
            case 2:
                for (var i = 0; i < body.Length; i += 2) sum += (uint)(body[i] << 8 | body[i + 1]);
                return sum;
            default:
                throw new ArgumentException($"Unknown checksum type {checksumType}.", nameof(checksumType));
        }
    }

    /// <summary>Writes the checksum for <paramref name="checksumType"/> into the bin.</summary>
    public static void Stamp(byte[] bin, int checksumType) =>
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(
            bin.AsSpan(bin.Length - StoredLength), Compute(bin, checksumType));

    private static void Check(byte[] bin)
    {
        ArgumentNullException.ThrowIfNull(bin);
        if (bin.Length < 2 * StoredLength || bin.Length % 2 != 0)
            throw new ArgumentException($"A {bin.Length}-byte buffer cannot carry a checksum.", nameof(bin));
    }
}
