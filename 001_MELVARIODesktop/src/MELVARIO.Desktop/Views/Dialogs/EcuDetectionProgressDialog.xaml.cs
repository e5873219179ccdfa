using System.ComponentModel;
using System.Windows;
using MELVARIO.Desktop.Services.Ecu;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Live "Reading ECU..." dialog driven by the detection service's
/// <see cref="IEcuDetectionService.DetectionProgress"/> and
/// <see cref="IEcuDetectionService.Phase"/>.
/// </summary>
public partial class EcuDetectionProgressDialog : Window
{
    private readonly IEcuDetectionService _detection;
    private readonly CancellationTokenSource _cts;

    /// <summary>
    /// This is set only in OnClosed, so owners can tell whether the window has already gone.
    /// </summary>
    internal bool IsDialogClosed { get; private set; }

    public EcuDetectionProgressDialog(IEcuDetectionService detection, CancellationTokenSource cts)
    {
        InitializeComponent();
        _detection = detection;
        _cts = cts;

        // Subscribe first, then render the current value. That way an update arriving in between
        // is not missed, and a dialog opened mid-detection doesn't start blank.
        _detection.DetectionProgressChanged += OnProgressChanged;
        UpdateProgress(_detection.DetectionProgress);
    }

    private void OnProgressChanged(object? sender, EventArgs e)
    {
        // The event may come from a background thread -- marshal to the
        // dialog's own Dispatcher before touching controls; InvokeAsync so
        // the caller is not blocked waiting on the UI.
        Dispatcher.InvokeAsync(() => UpdateProgress(_detection.DetectionProgress));
    }

    private void UpdateProgress(int pct)
    {
        ProgressBar.Value = pct;
        PctText.Text = $"{pct}%";
        StepText.Text = EcuDetectionStepText.For(_detection.Phase);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cts.Cancel();
    }

    /// <summary>
    /// Closing by any route, including the title bar, cancels the detection, not only the Cancel
    /// button.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _cts.Cancel();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        IsDialogClosed = true;
        // Unsubscribe so the service stops calling into a closed dialog and no longer holds a
        // reference to it.
        _detection.DetectionProgressChanged -= OnProgressChanged;
        base.OnClosed(e);
    }
}

/// <summary>
/// Maps an <see cref="EcuDetectionPhase"/> to the step text shown by
/// EcuDetectionProgressDialog.
/// </summary>
public static class EcuDetectionStepText
{
    public const string Starting = "Starting K-Line communication...";
    public const string Identifying = "Identifying the ECU...";
    public const string Reading = "Reading the ECU...";
    public const string Resolving = "Querying the MELVARIO server...";

    /// <summary>
    /// Any phase not listed here, including the initial one, shows the Starting text.
    /// </summary>
    public static string For(EcuDetectionPhase phase) => phase switch
    {
        EcuDetectionPhase.Identifying => Identifying,
        EcuDetectionPhase.Reading => Reading,
        EcuDetectionPhase.Resolving => Resolving,
        _ => Starting,
    };
}
