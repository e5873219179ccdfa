/*
 * Fills the dialog once, at construction, with licence text read from a resource embedded in the
 * executing assembly, or with a bracketed placeholder when that resource is absent.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Modal dialog showing the end-user licence agreement (embedded Resources/licence_agreement.txt).
/// </summary>
public partial class LicenceAgreementDialog : Window
{
    public LicenceAgreementDialog()
    {
        InitializeComponent();
        LicenceText.Text = LoadLicenceText();
    }

    private static string LoadLicenceText()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MELVARIO.Desktop.Resources.licence_agreement.txt");
        // GetManifestResourceStream returns null when no resource has exactly this name, so a
        // mismatched name shows the placeholder instead of throwing.
        if (stream == null) return "[Licence agreement text could not be loaded.]";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
