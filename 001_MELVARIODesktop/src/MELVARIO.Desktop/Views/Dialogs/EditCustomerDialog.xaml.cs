using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Modal dialog the Customers tab opens to edit a customer's first name, last name and
/// email. A first name is required, and the email address is required and must contain
/// an @ sign.
/// </summary>
public partial class EditCustomerDialog : Window
{
    /// <summary>Trimmed — an all-whitespace entry reads as blank.</summary>
    public string FirstName => FirstNameBox.Text.Trim();

    /// <summary>Trimmed — an all-whitespace entry reads as blank.</summary>
    public string LastName => LastNameBox.Text.Trim();

    /// <summary>Trimmed — an all-whitespace entry reads as blank.</summary>
    public string Email => EmailBox.Text.Trim();

    public EditCustomerDialog(string firstName, string lastName, string email)
    {
        InitializeComponent();
        // Null arguments become empty boxes, so the trimmed properties never see null.
        FirstNameBox.Text = firstName ?? string.Empty;
        LastNameBox.Text = lastName ?? string.Empty;
        EmailBox.Text = email ?? string.Empty;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(FirstName))
        {
            ShowError("Please enter a first name.");
            return;
        }
        // The @ is the only format rule, so "a@" passes and "ab" fails. The last name may be left
        // blank.
        if (string.IsNullOrWhiteSpace(Email) || !Email.Contains('@'))
        {
            ShowError("Please enter a valid email address.");
            return;
        }
        // Setting DialogResult closes the modal. A failed check returns early and keeps the dialog
        // open with the error shown.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
