using System.Windows;
using System.Windows.Media;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Terminal summary popup shown when the whole write pipeline finishes, whether it
/// succeeded or failed. Color-coded so a standard tech can tell apply-pass vs apply-fail
/// without reading a log.
/// </summary>
public partial class WriteSummaryDialog : Window
{
    /// <summary>True when the user explicitly asked for a service email via "Send Flash Report via Email".</summary>
    public bool SendServiceEmailRequested { get; private set; }

    /// <param name="flashOk">APPLY completed cleanly.</param>
    /// <param name="verifyOk">VERIFY completed cleanly.</param>
    /// <param name="outcomeMessage">Plain-English close message.</param>
    /// <param name="installedTune">Installed ECU file/job label.</param>
    /// <param name="ecuStatus">Final ECU response status (e.g. "Responding").</param>
    /// <param name="coverage">Diagnostic step types confirmed responding, in execution order.</param>
    /// <param name="recoveryText">Optional extra guidance; shown only when not blank.</param>
    /// <param name="showSendServiceEmail">Whether the "Send Flash Report via Email" button is shown.</param>
    public WriteSummaryDialog(
        bool flashOk,
        bool verifyOk,
        string outcomeMessage,
        string installedTune,
        string ecuStatus,
        IReadOnlyList<string> coverage,
        string recoveryText,
        bool showSendServiceEmail)
    {
        InitializeComponent();

        // Both passes must succeed for the green banner. Either failure turns it red, while each
        // status line still shows its own result.
        var overallOk = flashOk && verifyOk;

        OutcomeText.Text = outcomeMessage;
        // A blank label shows a dash. The ECU status is shown exactly as passed.
        InstalledTuneText.Text = string.IsNullOrWhiteSpace(installedTune) ? "—" : installedTune;
        EcuStatusText.Text = ecuStatus;
        // The pattern also covers a null list, so both null and empty show a dash.
        CoverageText.Text = coverage is { Count: > 0 }
            ? string.Join(", ", coverage)
            : "—";

        // These two brushes are shared by both status lines and the failed banner border.
        var okBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x3A));
        var failBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x39));

        FlashStatusText.Text = flashOk ? "SUCCESS" : "FAILED";
        FlashStatusText.Foreground = flashOk ? okBrush : failBrush;

        FileVerifiedText.Text = verifyOk ? "SUCCESS" : "FAILED";
        FileVerifiedText.Foreground = verifyOk ? okBrush : failBrush;

        // Blank guidance leaves RecoveryText untouched.
        if (!string.IsNullOrWhiteSpace(recoveryText))
        {
            RecoveryText.Text = recoveryText;
            RecoveryText.Visibility = Visibility.Visible;
        }

        OutcomeBorder.Background = overallOk
            ? new SolidColorBrush(Color.FromRgb(0xEC, 0xF7, 0xEC))
            : new SolidColorBrush(Color.FromRgb(0xFD, 0xEC, 0xEC));
        // A passing border uses its own darker green. A failing border reuses failBrush.
        OutcomeBorder.BorderBrush = overallOk ? new SolidColorBrush(Color.FromRgb(0x3F, 0x9A, 0x4E)) : failBrush;
        // Only the bottom edge gets a border.
        OutcomeBorder.BorderThickness = new Thickness(0, 0, 0, 3);

        SendServiceEmailButton.Visibility = showSendServiceEmail
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons close with DialogResult true, so only this flag tells them apart.
        SendServiceEmailRequested = false;
        DialogResult = true;
    }

    private void SendServiceEmailButton_Click(object sender, RoutedEventArgs e)
    {
        SendServiceEmailRequested = true;
        DialogResult = true;
    }
}
