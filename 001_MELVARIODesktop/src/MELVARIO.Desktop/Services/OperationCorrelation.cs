namespace MELVARIO.Desktop.Services;

/// <summary>
/// Ambient correlation id attached to API calls, sent as the <see cref="HeaderName"/> header by
/// <see cref="CorrelationIdHandler"/>. The originating code opens a scope with
/// <see cref="Begin"/> and every call awaited inside it inherits the same id.
/// </summary>
public static class OperationCorrelation
{
    /// <summary>Header carrying the correlation id on every API request.</summary>
    public const string HeaderName = "X-Correlation-Id";

    /// <summary>
    /// AsyncLocal passes a value down into awaited calls, but a change made inside an awaited
    /// method is lost when it returns to its caller. That is why the originating code opens the
    /// scope.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentId = new();

    /// <summary>The correlation id for the current operation, or null outside a scope.</summary>
    public static string? Current => CurrentId.Value;

    /// <summary>A fresh correlation id: 32 lower-case hex characters, no hyphens.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Opens a correlation scope for the current operation; dispose the returned scope to
    /// restore the previous id. Pass <paramref name="id"/> to adopt an id that already exists.
    /// </summary>
    public static Scope Begin(string? id = null)
    {
        // Saved so a nested scope puts back the outer id, e.g. outer A, inner B: disposing the
        // inner scope gives A again. Scopes must be disposed in reverse order.
        var previous = CurrentId.Value;
        CurrentId.Value = id ?? NewId();
        return new Scope(previous);
    }

    /// <summary>
    /// Ends the scope opened by <see cref="Begin"/> by restoring the previous id.
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        private readonly string? _previous;

        /// <summary>
        /// A default Scope holds null, so disposing it clears the current id.
        /// </summary>
        internal Scope(string? previous) => _previous = previous;

        /// <inheritdoc />
        public void Dispose() => CurrentId.Value = _previous;
    }
}
