using System.Security.Cryptography;
using System.Text;

namespace MELVARIO.Shared.Logging;

/// <summary>
/// Writes envelope-wrapped lines: each line is A256GCM-sealed under one <b>content key</b> - one
/// writer per <b>segment</b> - and emitted as <c>base64([nonce][ct][tag])</c>. The segment's first
/// line is a <c>{"melvarioLog":...}</c> header carrying the writer's ephemeral ECDH-P256 public key;
/// the content key is derived from ECDH with the reader's public key, so only the holder of the
/// matching private key can read the log. The nonce makes every line self-contained.
/// </summary>
public sealed class LogEnvelopeWriter : IDisposable
{
    public string HeaderLine { get; }

    private readonly AesGcm _aes;
    private readonly byte[]? _associatedData;
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// The content key is zeroed here once AesGcm holds it, so the caller's array is unusable
    /// afterwards.
    /// </summary>
    private LogEnvelopeWriter(byte[] contentKey, byte[]? ephemeralPublicKey, string headerLine)
    {
        _aes = new AesGcm(contentKey, LogEnvelopeFormat.TagBytes);
        HeaderLine = headerLine;
        // The ephemeral public key is the associated data, binding every record to this segment's
        // header.
        _associatedData = ephemeralPublicKey;
        CryptographicOperations.ZeroMemory(contentKey);
    }

    /// <summary>Create a writer sealed to the given public key, with a fresh ephemeral key pair.</summary>
    public static LogEnvelopeWriter Create(ECDiffieHellmanPublicKey talbetroPublicKey, string keyId)
    {
        ArgumentNullException.ThrowIfNull(talbetroPublicKey);
        // A fresh ephemeral pair per writer; its private half is dropped at the end of Create, so
        // only the reader's private key can recompute the content key.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // SHA-256 of the shared secret gives 32 bytes, matching ContentKeyBytes for A256GCM.
        byte[] contentKey = ecdh.DeriveKeyFromHash(talbetroPublicKey, HashAlgorithmName.SHA256);
        byte[] ephemeralSpki = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var header = new LogEnvelopeHeader(
            LogEnvelopeFormat.CurrentVersion,
            LogEnvelopeFormat.ContentAlgorithm,
            LogEnvelopeFormat.WrapAlgorithm,
            keyId,
            Convert.ToBase64String(ephemeralSpki));
        return new LogEnvelopeWriter(contentKey, ephemeralSpki, LogEnvelopeFormat.Serialize(header));
    }

    /// <summary>
    /// Protect one plaintext line. Returns base64([nonce][ct][tag]) with a fresh random nonce, so
    /// every line is self-contained.
    /// </summary>
    public string Protect(string plaintextLine)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plaintextLine);
        // A new random nonce for every line, so nonces never deliberately repeat under this
        // writer's key.
        byte[] nonce = RandomNumberGenerator.GetBytes(LogEnvelopeFormat.NonceBytes);
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[LogEnvelopeFormat.TagBytes];
        // The lock serializes use of the shared AesGcm with disposal; buffers are prepared outside
        // it.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, nameof(LogEnvelopeWriter));
            _aes.Encrypt(nonce, plainBytes, cipher, tag, _associatedData ?? default);
        }
        // Must match the reader's layout of nonce, ciphertext, tag. Example: a 5-byte line gives
        // 12+5+16 = 33 bytes.
        var blob = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(blob, 0);
        cipher.CopyTo(blob, nonce.Length);
        tag.CopyTo(blob, nonce.Length + cipher.Length);
        return Convert.ToBase64String(blob);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose can be called more than once; Protect after it throws
            // ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            _aes.Dispose();
        }
    }
}
