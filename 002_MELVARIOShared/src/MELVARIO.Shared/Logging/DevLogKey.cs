namespace MELVARIO.Shared.Logging;

/// <summary>
/// The public key used to verify signed developer log bundles.
/// </summary>
public static class DevLogKey
{
    /// <summary>The log key identifier.</summary>
    public const string KeyId = "talbetro-log-dev-ec-2";

    /// <summary>Standard base64 of X.509 SubjectPublicKeyInfo (P-256). Must stay
    /// identical to the copies held by the desktop clients.</summary>
    public const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1xbSEKVHhCpfCDdt2UUziZGjNBNXcWdfQM5bGlH5QOTNLTNpAigQZHu2XBhkwUSbzOKlyBGMOvYLJUw4TQMgZw==";
}

/// <summary>
/// Resolves the content key for a log envelope, or null when none is available.
/// </summary>
public delegate ValueTask<byte[]?> LogContentKeyResolver(
    LogEnvelopeHeader header, CancellationToken ct);
