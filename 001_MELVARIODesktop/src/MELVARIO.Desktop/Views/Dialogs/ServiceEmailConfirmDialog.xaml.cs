/*
 * Asks the user to confirm sending a service email, showing the recipient, ECU model and tune,
 * with an optional caller-supplied heading and message replacing the default wording.
 */
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class ServiceEmailConfirmDialog : Window
{
    public ServiceEmailConfirmDialog(string recipient, string ecuModel, string currentTune,
        string? heading = null, string? message = null)
    {
        InitializeComponent();
        // The copy is the caller's to set, falling back to the default wording.
        if (!string.IsNullOrWhiteSpace(heading))
        {
            // A non-blank heading sets both the window title and the heading text.
            Title = heading;
            HeadingText.Text = heading;
        }
        if (!string.IsNullOrWhiteSpace(message))
            MessageText.Text = message;
        // Blank values show placeholders rather than empty fields.
        RecipientText.Text = string.IsNullOrWhiteSpace(recipient) ? "the ECU owner" : recipient;
        EcuText.Text = string.IsNullOrWhiteSpace(ecuModel) ? "—" : ecuModel;
        TuneText.Text = string.IsNullOrWhiteSpace(currentTune) ? "Stock" : currentTune;
    }

    private void SendButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
