using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace MELVARIO.Shared.Logging;

/// <summary>
/// Turn a wrapper log back into readable lines. Takes the log bytes from any source and yields
/// plaintext or opened lines; content keys come from the caller's resolver.
/// </summary>
public static class LogEnvelopeReader
{
    /// <summary>
    /// Lazily reads the log as one <see cref="LogLine"/> per record, oldest to newest, opening every
    /// encrypted record whose segment's content key the resolver returns. Plaintext records (no
    /// segment) pass through untouched; records that cannot be opened come back as unreadable and
    /// segment problems are reported via <paramref name="onWarning"/> - never thrown.
    ///
    /// Each segment is preceded by an <c>{"melvarioLog":...}</c> header; the resolver is asked for the
    /// content key of each header, and the records after it are opened with A256GCM. Several
    /// segments stay open at once, so records of any of them can be read.
    /// </summary>
    public static async IAsyncEnumerable<LogLine> ReadLinesAsync(
        Stream source,
        LogContentKeyResolver resolve,
        Action<string>? onWarning = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Disposing the StreamReader also disposes source.
        using var reader = new StreamReader(source, Encoding.UTF8);

        // Open segments, newest first: (aesgcm, its associated data).
        var segments = new List<(AesGcm aes, byte[] recordHeader)>();
        // Stays true even when the header fails to parse, so later unopenable records are reported
        // as unreadable, never as cleartext.
        bool sawHeader = false;
        try
        {
            while (await reader.ReadLineAsync(ct) is { } raw)
            {
                // The trimmed text is decoded, but cleartext lines are passed through as raw,
                // untrimmed.
                string line = raw.Trim();
                if (line.Length == 0) continue;

                // Headers are checked first so a header line is never fed to decryption.
                if (LogEnvelopeFormat.LooksLikeHeader(line))
                {
                    sawHeader = true;

                    var header = LogEnvelopeFormat.TryParse(line);
                    if (header is null)
                    {
                        onWarning?.Invoke("Unreadable log segment header; the rest of the segment is skipped.");
                        // A bad header adds no segment; its records are tried against older
                        // segments and otherwise come back unreadable.
                        continue;
                    }
                    var contentKey = await resolve(header, ct);
                    if (contentKey is null)
                    {
                        onWarning?.Invoke($"No content key for log segment with key id '{header.KeyId}'.");
                        continue;
                    }
                    // Inserted at the front so the newest segment is tried first. The associated
                    // data is the writer's ephemeral public key decoded from wk, the same bytes
                    // the writer seals with.
                    segments.Insert(0, (new AesGcm(contentKey, LogEnvelopeFormat.TagBytes),
                                        Convert.FromBase64String(header.WrappedKeyBase64)));
                    // AesGcm keeps its own copy of the key.
                    CryptographicOperations.ZeroMemory(contentKey);
                    continue;
                }

                if (segments.Count == 0)
                    // Before any header, the log is cleartext. Once a header has appeared, a record
                    // with no segment to open it is shown as unreadable, not as cleartext.
                    yield return sawHeader ? LogLine.Unreadable() : LogLine.Cleartext(raw);
                else
                    yield return TryOpenAny(segments, line);
            }
        }
        finally
        {
            // Runs even when the caller stops enumerating early, so every AesGcm is released.
            foreach (var s in segments) s.aes.Dispose();
        }
    }

    /// <summary>
    /// Try each open segment (newest first). A record that opens under none of them is
    /// <see cref="LogLine.Unreadable"/>.
    /// </summary>
    private static LogLine TryOpenAny(List<(AesGcm aes, byte[] recordHeader)> segments, string line)
    {
        foreach (var (aes, recordHeader) in segments)
        {
            var opened = TryOpen(aes, recordHeader, line);
            // A record sealed under another segment fails the tag check there, so the next segment
            // is tried; each record costs up to one attempt per open segment.
            if (!opened.DecryptFailed) return opened;
        }
        return LogLine.Unreadable();
    }

    /// <summary>
    /// One enveloped line in the layout <c>base64([12 nonce][N ct][16 tag])</c>; the nonce travels
    /// with the line, so a line opens with just the content key and the associated data.
    /// </summary>
    private static LogLine TryOpen(AesGcm aes, byte[]? associatedData, string base64Line)
    {
        byte[] blob;
        try { blob = Convert.FromBase64String(base64Line); }
        catch (FormatException) { return LogLine.Unreadable(); }

        // 28 bytes: an empty plaintext still carries a 12-byte nonce and a 16-byte tag.
        const int minBlob = LogEnvelopeFormat.NonceBytes + LogEnvelopeFormat.TagBytes;
        if (blob.Length < minBlob) return LogLine.Unreadable();

        var nonce = blob.AsSpan(0, LogEnvelopeFormat.NonceBytes);
        var tag = blob.AsSpan(blob.Length - LogEnvelopeFormat.TagBytes);
        // Example: a 40-byte blob gives nonce 0-11, ciphertext 12-23 (12 bytes), tag 24-39.
        var cipher = blob.AsSpan(LogEnvelopeFormat.NonceBytes, blob.Length - minBlob);
        var plain = new byte[cipher.Length];
        try
        {
            // Null associated data means none, which only matches a line sealed without any.
            aes.Decrypt(nonce, cipher, tag, plain, associatedData ?? default);
        }
        catch (CryptographicException)
        {
            return LogLine.Unreadable();
        }
        return LogLine.Opened(Encoding.UTF8.GetString(plain));
    }
}
