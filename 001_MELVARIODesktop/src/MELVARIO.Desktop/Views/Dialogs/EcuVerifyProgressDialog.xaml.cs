using System.ComponentModel;
using System.Windows;
using MELVARIO.Desktop.Services.Ui;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Determinate progress dialog shown while the ECU Verify runs — the shape-twin of the
/// Flash/Read dialogs: the comparison-target-aware read-only hint, a 0–100 bar, a cancel
/// that drives a <see cref="System.Threading.CancellationToken"/>, and a live step label
/// derived from the reported percentage (0 fetch, 1–99 read, 100 compare). No commit lock
/// — verify writes nothing, so cancel stays available to the very end. Closing the window
/// trips the same token, matching the Read/Write dialogs.
/// </summary>
public partial class EcuVerifyProgressDialog : Window
{
    private readonly CancellationTokenSource _cts;

    internal bool IsDialogClosed { get; private set; }

    public EcuVerifyProgressDialog(CancellationTokenSource cts, string comparisonTarget)
    {
        InitializeComponent();
        _cts = cts;
        HintText.Text =
            $"Reading the ECU and comparing it against {comparisonTarget} — do not disconnect. " +
            $"This is read-only; nothing is written.";
        UpdateProgress(0);
    }

    /// <summary>Reports the current percentage; safe to call from the worker thread.</summary>
    public void Report(int pct)
    {
        // Queued rather than blocking, so the worker thread keeps reading while the bar catches
        // up.
        Dispatcher.InvokeAsync(() =>
        {
            UpdateProgress(pct);
        });
    }

    private void UpdateProgress(int pct)
    {
        ProgressBar.Value = pct;
        PctText.Text = $"{pct}%";
        // 0 shows the fetch step, 1–99 the read step, and 100 or more the compare step. For
        // example, 42 shows "Reading ECU...".
        StepText.Text = pct >= 100
            ? "Comparing read-back..."
            : pct == 0 ? "Fetching the licensed bin..." : "Reading ECU...";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cts.Cancel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // There is no commit lock, so every close cancels the token. This includes a close after a
        // successful verify, which leaves the source cancelled.
        _cts.Cancel();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsDialogClosed = true;
        base.OnClosed(e);
    }
}
