/*
 * Shows the about window with a version string read from the executing assembly's metadata; the
 * close button simply closes the window.
 */
using System.Reflection;
using System.Windows;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = ResolveVersion();
    }

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Drops any build-metadata suffix after '+', so "1.4.0+a1b2" shows as "v1.4.0"; without
        // that attribute it falls back to Major.Minor.Build, or a dash when no version exists.
        if (!string.IsNullOrWhiteSpace(informational))
            return "v" + informational.Split('+')[0];

        var v = assembly.GetName().Version;
        return v is null ? "—" : $"v{v.Major}.{v.Minor}.{v.Build}";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
