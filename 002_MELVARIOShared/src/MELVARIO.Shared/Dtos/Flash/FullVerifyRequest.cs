namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// Client-side full verify: after the write completes, the
/// client reads the device back, hashes the read-back image, and
/// compares it to the source image's SHA-256 over the full file.
/// </summary>
public record FullVerifyRequest(
    Guid? LicenceKey,
    string DetectedModelNumber,
    /// <summary>One of "match", "mismatch", or "verify-skipped". The
    /// client computes this.</summary>
    string ClientOutcome,
    /// <summary>Hex SHA-256 of the read-back image.</summary>
    string? ReadBackSha256 = null,
    /// <summary>
    /// Optional raw bytes of the read-back image.
    /// </summary>
    byte[]? ReadBack = null,
    /// <summary>Optional client-reported source of the comparison
    /// hash.</summary>
    string? ComparisonSource = null);
