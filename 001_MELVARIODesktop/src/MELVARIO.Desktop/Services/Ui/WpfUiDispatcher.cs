using System.Windows;

namespace MELVARIO.Desktop.Services.Ui;

// WPF implementation of IUiDispatcher. It targets the *application* dispatcher, not the main
// window's — and nothing here builds a window.
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public bool IsAvailable => Application.Current is not null;

    /// <summary>
    /// Fire-and-forget: the action is queued and this returns at once. With no Application it is
    /// silently dropped.
    /// </summary>
    public void Invoke(Action action) => Application.Current?.Dispatcher.InvokeAsync(action);

    public void Invoke(Func<Task> action) => Application.Current?.Dispatcher.InvokeAsync(action);

    public Task InvokeAsync(Action action) =>
        Application.Current?.Dispatcher.InvokeAsync(action).Task ?? Task.CompletedTask;

    public void Shutdown() => Application.Current?.Shutdown();
}
