namespace MELVARIO.Desktop.Services.Ui;

using System.Windows;

/// <summary>
/// Message boxes owned by the main window when it is loaded, and focus return to the app
/// after a dialog closes.
/// </summary>
public static class DialogFocus
{
    /// <summary>The main window when it is loaded; otherwise null.</summary>
    public static Window? DefaultOwner
    {
        get
        {
            var main = Application.Current?.MainWindow;
            // A main window that exists but has not loaded yet is not used as owner, so the box
            // opens unowned.
            if (main is null || !main.IsLoaded)
            {
                return null;
            }

            return main;
        }
    }

    /// <summary>Shows a message box owned by <paramref name="owner"/> or the default owner.</summary>
    public static MessageBoxResult Show(
        string text, string caption, MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult = MessageBoxResult.None, Window? owner = null)
    {
        owner ??= DefaultOwner;
        if (owner is null)
        {
            return MessageBox.Show(text, caption, button, icon, defaultResult);
        }

        return MessageBox.Show(owner, text, caption, button, icon, defaultResult);
    }

    /// <summary>
    /// Closes <paramref name="dialog"/> (unless already closed) and activates its owner.
    /// </summary>
    public static void CloseAndReturnFocus(Window dialog, bool alreadyClosed)
    {
        if (!alreadyClosed)
        {
            // PermitClose must run before Close for guarded dialogs.
            if (dialog is ICloseGuardedDialog guarded)
            {
                guarded.PermitClose();
            }

            dialog.Close();
        }

        // Falls back to the main window when the dialog has no owner. A target that is not loaded
        // is skipped.
        var target = dialog.Owner ?? DefaultOwner;
        if (target is not null && target.IsLoaded)
        {
            target.Activate();
        }
    }

    /// <summary>Restores and brings the main window to the front.</summary>
    public static void ReturnToApp()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Invoke runs on the UI thread and blocks the caller until done, so this can be called
        // from a background thread.
        app.Dispatcher.Invoke(() =>
        {
            var main = app.MainWindow;
            if (main is null || !main.IsLoaded)
            {
                return;
            }

            if (main.WindowState == WindowState.Minimized)
            {
                main.WindowState = WindowState.Normal;
            }

            // Raising Topmost and clearing it again brings the window in front of other
            // applications without leaving it pinned above them.
            main.Topmost = true;
            main.Activate();
            main.Topmost = false;
            main.Focus();
        });
    }
}
