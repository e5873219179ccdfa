/*
 * Confirms a return-to-stock action by showing ECU details and a warning that depends on whether
 * the ECU has a foreign owner; the caller reads the dialog result and can record DisplayedText as
 * the exact wording shown.
 */
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class ReturnToStockDialog : Window
{
    public const string WarningText =
        "The factory stock bin will be written and the licence key will be revoked — this removes " +
        "the ECU from your account. A new credit must be purchased to re-flash a tune afterwards, and " +
        "no credit is returned. This action is irreversible.";

    /// <summary>
    /// Both {0} placeholders take the owner's name; a name containing braces is inserted as is,
    /// since only the format string is parsed.
    /// </summary>
    public const string ForeignWarningFormat =
        "This ECU belongs to {0}, not to you. The factory stock bin will be written and the licence " +
        "key will be revoked — this removes the ECU from {0}'s account and forfeits their credit for " +
        "it. A new credit must be purchased to re-flash a tune afterwards, and no credit is returned. " +
        "This action is irreversible.";

    /// <summary>The warning to show: the plain text, or — when the ECU belongs to someone
    /// else — the forfeit variant naming them.</summary>
    public static string WarningFor(string? foreignOwnerName) =>
        string.IsNullOrWhiteSpace(foreignOwnerName)
            ? WarningText
            : string.Format(ForeignWarningFormat, foreignOwnerName);

    /// <summary>The exact warning sentence this dialog showed.</summary>
    public string DisplayedText { get; }

    public ReturnToStockDialog(string? ecuModel, string? engine, string? currentTune, string? foreignOwnerName)
    {
        InitializeComponent();
        // A null, empty or whitespace owner name selects the plain warning, so "  " behaves like
        // no owner.
        DisplayedText = WarningFor(foreignOwnerName);
        EcuInfoText.Text = ecuModel;
        // Unlike the other dialogs, only null falls back to "Stock" here; an empty string shows an
        // empty field.
        CurrentTuneText.Text = currentTune ?? "Stock";
        WarningTextBlock.Text = DisplayedText;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
