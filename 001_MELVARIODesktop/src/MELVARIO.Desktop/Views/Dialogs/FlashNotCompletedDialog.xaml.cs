using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Warning-style modal shown when a download or flash did not complete — distinct from an app
/// error. Cancel / Try Again.
/// </summary>
public partial class FlashNotCompletedDialog : Window
{
    public FlashNotCompletedDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
    }

    /// <summary>
    /// True means Try Again and false means Cancel. Closing from the title bar sets no
    /// DialogResult, so ShowDialog returns false, the same as Cancel.
    /// </summary>
    private void RetryButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
