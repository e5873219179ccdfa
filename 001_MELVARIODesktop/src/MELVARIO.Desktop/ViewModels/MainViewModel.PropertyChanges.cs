/*
 * Partial-method hooks that react to changes of view-model properties. Signing in or out
 * re-notifies the device, detection and session command groups. Toggling the sign-up form or
 * editing the sign-up email clears stale feedback. A tab change redirects admins away from two
 * tabs and starts loading data for the chosen tab.
 */
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Main window view model — UDS dealer-tool UI.
/// </summary>
public partial class MainViewModel
{
    // ────────────────────────────────────────────────────────────────────────
    // Sign-in state
    // ────────────────────────────────────────────────────────────────────────

    partial void OnIsSignedInChanged(bool value)
    {
        NotifyDeviceDependentCommands();
        NotifyDetectionDependentCommands();
        NotifySessionDependentCommands();
    }

    // ────────────────────────────────────────────────────────────────────────
    // Sign-in / sign-up form fields
    // ────────────────────────────────────────────────────────────────────────

    partial void OnShowSignUpChanged(bool value)
    {
        // Switching between the sign-in and sign-up forms drops any earlier error text and
        // account-created flag.
        SignInErrorText = string.Empty;
        AccountCreated = false;
    }

    partial void OnSignUpEmailChanged(string value)
    {
        // Editing the email clears a previous account-created result.
        AccountCreated = false;
    }

    // ────────────────────────────────────────────────────────────────────────
    // Tabs
    // ────────────────────────────────────────────────────────────────────────

    partial void OnCurrentTabChanged(string value)
    {
        // Admin accounts have no My ECUs / My Devices tabs; fall back to main.
        if (IsAdmin && (value == "myecus" || value == "devices"))
        {
            // Setting CurrentTab runs this handler again with "main". The return stops the
            // rejected tab's load from starting.
            CurrentTab = "main";
            return;
        }

        switch (value)
        {
            case "myecus":
                // The first argument is true only for a dealer who is not an admin. Admins never
                // reach this case anyway. The task is started without awaiting or cancellation.
                MyEcusVm.LoadAsync(IsDealerOrAdmin && !IsAdmin, _isDiy, CancellationToken.None);
                break;
            case "devices":
                MyDevicesVm.LoadAsync(CancellationToken.None);
                break;
            // Tab values not listed here start no load.
            case "supported":
                SupportedEcusVm.LoadAsync(CancellationToken.None);
                break;
        }
    }
}
