using System.ComponentModel;
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Determinate progress dialog shown while the firmware install runs — mirrors
/// <see cref="EcuWriteProgressDialog"/>: a heading, a do-not-disconnect hint, a 0–100
/// bar and a live step label. Progress is reported by the caller via <see cref="Report"/>
/// (which arrives from a background thread and is marshalled to the dispatcher).
/// Cancellation stays available until the 5% progress report and locks for good from then
/// on, and closing the window turns into a cancel-request while cancellation is still open
/// (same as the Cancel button before the 5% mark).
/// </summary>
public partial class FirmwareUpdateProgressDialog : Window
{
    private readonly CancellationTokenSource _cts;
    private bool _cancellable = true;
    private bool _closeAllowed;

    /// <summary>True once <see cref="OnClosed"/> has run.</summary>
    internal bool IsDialogClosed { get; private set; }

    public FirmwareUpdateProgressDialog(CancellationTokenSource cts)
    {
        InitializeComponent();
        _cts = cts;
        UpdateProgress(0);
    }

    /// <summary>Reports the current percentage; safe to call from the worker thread.</summary>
    public void Report(int pct)
    {
        Dispatcher.InvokeAsync(() =>
        {
            UpdateProgress(pct);
        });
    }

    /// <summary>
    /// The percentage at which the install is committed. Cancellation is available right up
    /// to here and locks for good from then on.
    /// </summary>
    internal const int WriteBeginsAtPercent = 5;

    private void UpdateProgress(int pct)
    {
        ProgressBar.Value = pct;
        PctText.Text = $"{pct}%";

        // _cancellable only moves from true to false. A later lower report, such as 3 after 7,
        // does not re-enable cancel.
        if (pct >= WriteBeginsAtPercent && _cancellable)
        {
            _cancellable = false;
            CancelButton.IsEnabled = false;
            CancelButton.ToolTip = "The firmware is being written to the programmer and cannot be interrupted.";
        }

        // The bands are 0–4 downloading, 5–14 preparing, 15–97 writing and 98 or more finishing.
        // The first band edge equals WriteBeginsAtPercent, so cancel locks exactly when
        // "Preparing" starts.
        StepText.Text = pct switch
        {
            < 5 => "Downloading firmware...",
            < 15 => "Preparing the programmer...",
            < 98 => "Writing firmware...",
            _ => "Finishing...",
        };
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled from 5% on, so this only runs below the commit point.
        _cts.Cancel();
    }

    /// <summary>
    /// Marks the committed install as successfully complete so <see cref="OnClosing"/> lets the
    /// window close even though cancellation is no longer available.
    /// </summary>
    internal void AllowClose() => _closeAllowed = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_closeAllowed && !_cancellable)
        {
            // Committed to the write and it has not completed yet — refuse the close (title-bar
            // X / Alt+F4) rather than silently swallow it; just don't touch the install itself.
            e.Cancel = true;
            return;
        }

        // Only a close before the commit cancels. After AllowClose, the completed install's token
        // is left alone.
        if (_cancellable) _cts.Cancel();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsDialogClosed = true;
        base.OnClosed(e);
    }
}
