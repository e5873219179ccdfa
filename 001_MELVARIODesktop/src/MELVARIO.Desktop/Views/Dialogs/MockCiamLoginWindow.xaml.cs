/*
 * Shows a sign-in window that first displays a redirect splash, then an email form, and exposes
 * the accepted address through Email when the dialog result is true.
 */
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class MockCiamLoginWindow : Window
{
    public string? Email { get; private set; }

    public MockCiamLoginWindow(string? prefillEmail = null)
    {
        InitializeComponent();
        EmailBox.Text = prefillEmail ?? string.Empty;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // After a fixed 900 ms pause the splash is hidden, the form is shown, and the caret moves
        // to the end of any prefilled text.
        await Task.Delay(900);
        RedirectSplash.Visibility = Visibility.Collapsed;
        LoginCard.Visibility = Visibility.Visible;
        EmailBox.Focus();
        EmailBox.CaretIndex = EmailBox.Text.Length;
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        // Only a non-empty address containing '@' is accepted; for example " a@b " is trimmed to
        // "a@b" and accepted, while "ab" shows the error and keeps the dialog open.
        if (email.Length == 0 || !email.Contains('@'))
        {
            ErrorText.Text = "Enter your email to continue.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Email = email;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void EmailBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) SignIn_Click(sender, e);
    }
}
