namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// App-facing seam over the UI thread's dispatcher, so application services can hop to the
/// dispatcher without depending on <c>System.Windows</c> directly.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// False once the app is gone.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Posts <paramref name="action"/> to the UI dispatcher, fire-and-forget.</summary>
    void Invoke(Action action);

    /// <summary>Runs an async action on the UI thread.</summary>
    void Invoke(Func<Task> action);

    /// <summary>Runs <paramref name="action"/> on the UI thread and awaits its completion.</summary>
    Task InvokeAsync(Action action);

    /// <summary>
    /// Shuts the UI dispatcher down.
    /// </summary>
    void Shutdown();
}
