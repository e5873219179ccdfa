using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.Configuration;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Shown when an install is being attempted on a new device and all device slots are already
/// in use. Points the installer at the web portal where a device slot can be released.
/// </summary>
public partial class InstallLimitDialog : Window
{
    private readonly string _portalUrl;

    public InstallLimitDialog(string hostName, IConfiguration config)
    {
        InitializeComponent();
        HostNameText.Text = hostName;

        // Trailing slashes are trimmed so "/account" is joined with a single slash. A missing key
        // falls back to the built-in base.
        var portalBase = config["WebPortal:Url"]?.TrimEnd('/') ?? "https://portal.example";
        _portalUrl = portalBase + "/account";
    }

    private void OpenPortalButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the address with the shell's default handler instead of trying to
        // start it as an executable.
        Process.Start(new ProcessStartInfo { FileName = _portalUrl, UseShellExecute = true });
        Close();
    }
}
