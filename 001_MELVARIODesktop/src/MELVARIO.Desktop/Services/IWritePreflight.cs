namespace MELVARIO.Desktop.Services;

/// <summary>
/// A UI action that may block flashing calls <see cref="Problems"/> first.
/// </summary>
public interface IWritePreflight
{
    /// <summary>
    /// Plain-English problems that would make writing unsafe; empty when fine to go.
    /// </summary>
    IReadOnlyList<string> Problems();
}
