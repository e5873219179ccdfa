/*
 * Shows the ECU model and current tune for confirmation and, on submit, captures optional notes
 * for the caller.
 */
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class ReadAndSubmitDialog : Window
{
    public string? Notes { get; private set; }

    public ReadAndSubmitDialog(string ecuModel, string currentTune)
    {
        InitializeComponent();
        EcuModelText.Text = string.IsNullOrWhiteSpace(ecuModel) ? "—" : ecuModel;
        TuneText.Text = string.IsNullOrWhiteSpace(currentTune) ? "Stock" : currentTune;
    }

    private void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only notes become null; otherwise the text is trimmed, so " x "
        // yields "x".
        Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
