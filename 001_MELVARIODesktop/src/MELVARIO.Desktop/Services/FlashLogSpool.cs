using System.Security.Cryptography;
using System.Text;

namespace MELVARIO.Desktop.Services;

/// <param name="DataBase64">The encrypted transport form.</param>
/// <param name="Droppable">
/// True when the caller can regenerate (or safely lose) this entry. These are the entries the cap trims.
/// </param>
internal sealed record SpooledEntry(string DataBase64, bool Droppable);

/// <summary>
/// Spools encrypted upload payloads to <c>flash-log-pending.dat</c> but does NOT upload them -
/// the spool file itself is the pending queue, and <see cref="FlashLogUploadService"/> drains it.
/// </summary>
/// <remarks>
/// <para>
/// The file is sealed with DPAPI for the current user.
/// </para>
/// <para>
/// Droppable entries are capped so the spool cannot fill the disk while the server is unreachable.
/// The cap drops oldest DROPPABLE entries first; keep entries are never dropped.
/// </para>
/// </remarks>
internal sealed class FlashLogSpool
{
    /// <summary>Max droppable entries kept. Keep entries are never dropped.</summary>
    public const int DroppableCap = 200;

    private const char DroppableFlag = 'D';
    private const char KeepFlag = 'K';

    /// <summary>
    /// Fixed entropy. Not a secret: it only stops a casual reader opening the file.
    /// </summary>
    private static readonly byte[] Entropy =
        SHA256.HashData(Encoding.ASCII.GetBytes("MELVARIO-flash-log-pending-v1"));

    private readonly string _path;

    public FlashLogSpool(string path) => _path = path;

    public string Path => _path;
    /// <summary>
    /// Decrypts and parses the whole file on every call.
    /// </summary>
    public bool HasEntries => ReadAll().Count > 0;

    /// <summary>Append one encrypted payload, then cap droppables.</summary>
    public void Append(string dataBase64, bool droppable = false)
    {
        // Read, add and rewrite the whole file. ReadAll throws on an I/O error, so a locked file
        // stops the append instead of the queue being rewritten with only this entry.
        var all = ReadAll().ToList();
        all.Add(new SpooledEntry(dataBase64, droppable));
        Write(TrimToCap(all));
    }

    /// <summary>Current queue, oldest first. Empty if the file is missing, undecryptable, or tampered with.
    /// A read that fails with an I/O error (the file briefly locked) throws: taken for an empty queue, it
    /// would be written back over every pending entry.</summary>
    public IReadOnlyList<SpooledEntry> ReadAll()
    {
        try
        {
            if (!File.Exists(_path)) return [];

            var sealed_ = File.ReadAllBytes(_path);
            // A file sealed for another user, or altered, fails here and the catch below reads it
            // as an empty queue.
            var plain = ProtectedData.Unprotect(sealed_, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8
                .GetString(plain)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Decode)
                .ToArray();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // A corrupt or tampered spool must not sink the flash it was meant to protect.
            return [];
        }
    }

    /// <summary>
    /// Trims DROPPABLE entries oldest-first down to the cap. Keep entries are NEVER dropped.
    /// </summary>
    private static List<SpooledEntry> TrimToCap(List<SpooledEntry> all)
    {
        var droppable = all.Count(e => e.Droppable);
        if (droppable <= DroppableCap) return all;

        // Example: 203 droppable entries and a cap of 200 give toDrop = 3.
        var toDrop = droppable - DroppableCap;
        var kept = new List<SpooledEntry>(all.Count - toDrop);
        foreach (var entry in all)
        {
            // Walks oldest-first and skips only the first toDrop droppable entries. Keep entries,
            // and the order of everything kept, are left as they were.
            if (entry.Droppable && toDrop > 0) { toDrop--; continue; }
            kept.Add(entry);
        }
        return kept;
    }

    // "D <b64>" / "K <b64>". Base64 never contains a space, so the first-space split is unambiguous.
    // Legacy plain-base64 lines (from a spool that predates the flag) read back as keep-forever.
    private static string Encode(SpooledEntry e) =>
        $"{(e.Droppable ? DroppableFlag : KeepFlag)} {e.DataBase64}";

    private static SpooledEntry Decode(string line)
    {
        // A flag is only read when a space follows it and at least one payload character comes
        // after. Base64 never has a space at index 1, so a legacy line starting with 'D' or 'K'
        // still reads as keep.
        if (line.Length > 2 && line[1] == ' ' && (line[0] == DroppableFlag || line[0] == KeepFlag))
            return new SpooledEntry(line[2..], line[0] == DroppableFlag);
        // Anything unflagged is kept forever, so old spools are never trimmed away.
        return new SpooledEntry(line, false);
    }

    /// <summary>Remove the spool file. Safe to call when it does not exist.</summary>
    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    /// <summary>Replace the spool with exactly <paramref name="remaining"/>, or delete it if empty.</summary>
    public void Replace(IEnumerable<SpooledEntry> remaining)
    {
        // Enumerate once, so the count check and the write see the same entries.
        var entries = remaining.ToList();
        if (entries.Count == 0)
        {
            Clear();
            return;
        }
        Write(entries);
    }

    private void Write(IReadOnlyCollection<SpooledEntry> entries)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(string.Join("\n", entries.Select(Encode)));
            var sealed_ = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Clear the plaintext payloads once they are sealed, rather than leaving them for the
            // GC.
            CryptographicOperations.ZeroMemory(plain);

            File.WriteAllBytes(_path, sealed_);
        }
        catch
        {
            // Non-fatal by design: the flash itself already worked, so a spool failure must not
            // surface as a flash failure.
        }
    }
}
