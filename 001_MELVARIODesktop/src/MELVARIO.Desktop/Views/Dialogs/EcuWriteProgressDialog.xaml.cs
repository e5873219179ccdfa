using System.ComponentModel;
using System.Windows;
using MELVARIO.Desktop.Services.Ui;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Determinate progress dialog shown while the ECU flash write runs — a heading, a
/// do-not-disconnect hint, a 0–100 bar, a cancel button that drives a
/// <see cref="CancellationTokenSource"/>, and a live step label. Progress is reported by the
/// caller via <see cref="Report"/> and <see cref="ReportPhase"/>. Cancellation stays
/// available until the write state reports the cancel lock, and locks for good from then on;
/// once committed, closing the window is refused unless <see cref="PermitClose"/> was called.
/// </summary>
public partial class EcuWriteProgressDialog : Window, ICloseGuardedDialog
{
    private readonly CancellationTokenSource _cts;
    private bool _committed;
    private bool _closePermitted;
    
    internal bool IsDialogClosed { get; private set; }
    
    /// <summary>
    /// One-way: nothing resets it, so once permitted, every later close goes through.
    /// </summary>
    public void PermitClose() => _closePermitted = true;

    private readonly WriteProgressState _state = new WriteProgressState();

    /// <summary>
    /// 524_288 bytes is 512 KiB, which falls on the 5-minute side of BuildHint's threshold.
    /// </summary>
    public EcuWriteProgressDialog(CancellationTokenSource cts, int binSizeBytes = 524_288, bool isFirstFlash = false)
    {
        InitializeComponent();
        _cts = cts;
        HintText.Text = BuildHint(binSizeBytes, isFirstFlash);
        UpdateProgress(0);
    }

    private static string BuildHint(int binSizeBytes, bool isFirstFlash)
    {
        // The comparison is strictly greater than 512 KiB, so 524_288 bytes gives 5 minutes and
        // 1_048_576 gives 8.
        int minutes = binSizeBytes > 512 * 1024 ? 8 : 5;
        string target = isFirstFlash ? "the ECU (new flash)" : "the ECU";
        return $"Writing and verifying {target} — do not disconnect. This takes around {minutes} minutes.";
    }

    /// <summary>Reports the current percentage; safe to call from the worker thread.</summary>
    public void Report(int pct)
    {
        Dispatcher.InvokeAsync(() =>
        {
            UpdateProgress(pct);
        });
    }

    public void ReportPhase(string text)
    {
        Dispatcher.InvokeAsync(() =>
        {
            _state.ReportPhase(text);
            StepText.Text = _state.StepText;
            HeadingText.Text = _state.Heading;
            Title = _state.Heading;
            // The hint is replaced only when the state supplies one. A null hint keeps the
            // size-based text set in the constructor.
            if (_state.Hint is { } hint) HintText.Text = hint;
        });
    }

    private void UpdateProgress(int pct)
    {
        ProgressBar.Value = pct;
        PctText.Text = $"{pct}%";
        _state.ReportPercent(pct);
        StepText.Text = _state.StepText;
        HeadingText.Text = _state.Heading;
        Title = _state.Heading;
        // Swap once, when the cancel lock is first reported
        if (!_committed && _state.CancelLocked)
        {
            // _committed never goes back to false, so cancel stays disabled even if a later report
            // no longer shows the lock.
            _committed = true;
            CancelButton.IsEnabled = false;
            CancelButton.Content = "Please wait — do not disconnect";
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // After the commit a click does nothing, so the token can only fire before the lock.
        if (_committed) return;
        _cts.Cancel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Before the commit, a close acts like Cancel. After it, the close is refused until
        // PermitClose has been called.
        if (!ProgressCloseGuard.MayClose(_committed, _closePermitted))
        {
            e.Cancel = true;
            return;
        }

        // A permitted close after the commit leaves the token untouched, so the running write is
        // not cancelled.
        if (!_committed) _cts.Cancel();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsDialogClosed = true;
        base.OnClosed(e);
    }
}
