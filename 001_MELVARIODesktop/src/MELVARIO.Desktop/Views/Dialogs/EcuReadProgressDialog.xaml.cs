using System.ComponentModel;
using System.Windows;
using MELVARIO.Desktop.Services.Ui;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Determinate progress dialog shown while the ECU Read (upload) runs — mirrors
/// <see cref="EcuWriteProgressDialog"/>, minus the commit lock: nothing is written during a
/// read, so the cancel button follows <see cref="EcuReadProgressCopy.CancelStaysAvailable"/>
/// and closing the window always trips the same token.
/// <see cref="Report"/> is thread-safe and hops to the dispatcher itself.
/// </summary>
public partial class EcuReadProgressDialog : Window
{
    private readonly CancellationTokenSource _cts;

    /// <summary>True once <see cref="OnClosed"/> has run.</summary>
    internal bool IsDialogClosed { get; private set; }

    public EcuReadProgressDialog(CancellationTokenSource cts)
    {
        InitializeComponent();
        _cts = cts;
        HeadingText.Text = "Reading ECU";
        HintText.Text = "Reading the ECU and sending it to Talbetro — do not disconnect. This is read-only; nothing is written.";
        UpdateProgress(0);
    }

    /// <summary>Reports the current percentage; safe to call from the worker thread.</summary>
    public void Report(int pct)
    {
        // InvokeAsync queues the update instead of blocking, so the worker never waits on the UI
        // thread. Queued updates run in the order they were reported.
        Dispatcher.InvokeAsync(() =>
        {
            UpdateProgress(pct);
        });
    }

    private void UpdateProgress(int pct)
    {
        ProgressBar.Value = pct;
        PctText.Text = $"{pct}%";
        StepText.Text = EcuReadProgressCopy.StepFor(pct);
        // Cancel availability is worked out again on every report and is not latched, so whatever
        // EcuReadProgressCopy decides for each percentage is applied.
        CancelButton.IsEnabled = EcuReadProgressCopy.CancelStaysAvailable(pct);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cts.Cancel();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is never refused and always trips the token. A read writes nothing, so there is
        // no committed phase to protect.
        _cts.Cancel();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsDialogClosed = true;
        base.OnClosed(e);
    }
}
