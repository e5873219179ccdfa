using System.Security.Cryptography;
using MELVARIO.Shared.Logging;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// The desktop's view of the log encryptor: how to begin an encrypted segment.
/// The public key and key id are supplied by configuration.
/// </summary>
public interface ILogEncryptor
{
    /// <summary>
    /// False when no usable key is configured - the caller must not write an
    /// encrypted log then.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>Why IsEnabled is false; null when encryption is active.</summary>
    string? DisabledReason { get; }

    /// <summary>
    /// Starts a new encrypted segment and returns a writer whose header line the
    /// caller writes as the file's first line.
    /// </summary>
    /// <exception cref="InvalidOperationException">No key is configured (check
    /// <see cref="IsEnabled"/> first).</exception>
    ILogSegmentWriter BeginSegment();
}

/// <summary>Encrypts successive lines of one log segment for <see cref="LogEncryptor"/>.</summary>
public interface ILogSegmentWriter : IDisposable
{
    /// <summary>The envelope header line, without a trailing newline.</summary>
    string HeaderLine { get; }

    /// <summary>Encrypts one log line; returns the encrypted record, without a trailing newline.</summary>
    string Protect(string plaintextLine);
}

/// <summary>
/// <see cref="ILogEncryptor"/> over the shared <see cref="LogEnvelopeWriter"/>:
/// encrypts log lines before they reach disk with the configured public key.
/// </summary>
public sealed class LogEncryptor : ILogEncryptor, IDisposable
{
    // Null when encryption is disabled (see IsEnabled): no key is configured and
    // the development key is refused, or the configured key could not be read.
    private readonly ECDiffieHellman? _talbetroKey;
    private readonly string _keyId;

    public bool IsEnabled => _talbetroKey != null;

    public string? DisabledReason { get; }

    /// <summary>
    /// There are three outcomes: the configured key, the development key when fallback is allowed,
    /// or disabled with DisabledReason set. A bad key never throws out of here.
    /// </summary>
    public LogEncryptor(string? publicKeySpkiBase64 = null, string? keyId = null, bool allowDevKeyFallback = true)
    {
        // Whitespace counts as no key configured.
        var configured = !string.IsNullOrWhiteSpace(publicKeySpkiBase64);
        if (!configured && !allowDevKeyFallback)
        {
            // No valid key and the development key is not allowed: encryption is
            // disabled outright instead of silently using the development key.
            _keyId = "";
            _talbetroKey = null;
            DisabledReason = "no log encryption key is configured and the DEVELOPMENT key is refused outside Development (set LocalLogs:PublicKeySpki and LocalLogs:KeyId)";
            return;
        }

        // A blank key id falls back to the development id, even when a configured key is supplied.
        _keyId = string.IsNullOrWhiteSpace(keyId) ? DevLogKey.KeyId : keyId;
        var spki = configured
            ? publicKeySpkiBase64!
            : DevLogKey.PublicKeySpki;   // only with allowDevKeyFallback
        // Declared outside the try so the catch can dispose a half-imported instance. It reaches
        // the field only once the import succeeds.
        ECDiffieHellman? ecdh = null;
        try
        {
            ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            _talbetroKey = ecdh;
        }
        catch
        {
            // From here IsEnabled reads false, but _keyId keeps the value set above.
            ecdh?.Dispose();
            _talbetroKey = null;
            DisabledReason = "the configured log encryption key could not be read (LocalLogs:PublicKeySpki)";
        }
    }

    /// <summary>
    /// Starts a new encrypted segment and returns its writer, whose header the
    /// caller writes as the file's first line.
    /// </summary>
    /// <exception cref="InvalidOperationException">No key is configured (check <see cref="IsEnabled"/> first).</exception>
    public ILogSegmentWriter BeginSegment()
    {
        // Same guard as IsEnabled, so callers get a clear error instead of a null dereference.
        if (_talbetroKey == null)
            throw new InvalidOperationException("No log encryption key is configured; check IsEnabled before beginning a segment.");
        // Each segment gets its own envelope writer over the same public key. The caller disposes
        // the returned writer.
        return new SegmentWriter(LogEnvelopeWriter.Create(_talbetroKey.PublicKey, _keyId));
    }

    /// <summary>
    /// Releases the imported key. A disabled encryptor holds nothing to release.
    /// </summary>
    public void Dispose() => _talbetroKey?.Dispose();

    /// <summary>
    /// Wraps the shared envelope writer so callers depend only on ILogSegmentWriter.
    /// </summary>
    private sealed class SegmentWriter(LogEnvelopeWriter inner) : ILogSegmentWriter
    {
        public string HeaderLine => inner.HeaderLine;
        public string Protect(string plaintextLine) => inner.Protect(plaintextLine);
        public void Dispose() => inner.Dispose();
    }
}
