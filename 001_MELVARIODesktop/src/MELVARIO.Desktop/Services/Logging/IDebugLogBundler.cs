namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Collects the diagnostic logs modified since a moment and packs them into one ZIP.
/// </summary>
public interface IDebugLogBundler
{
    /// <summary>
    /// The diagnostic logs modified at or after <paramref name="since"/>, as one bundle.
    /// </summary>
    Task<DebugLogBundle> CreateAsync(DateTimeOffset since, CancellationToken ct = default);
}
