using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Hardware;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Device;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Identify;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Main window view model — UDS dealer-tool UI.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // ────────────────────────────────────────────────────────────────────────
    // Sign-in state
    // ────────────────────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    public partial bool IsSignedIn { get; set; }

    partial void OnIsSignedInChanged(bool value)
    {
        NotifyDeviceDependentCommands();
        NotifyDetectionDependentCommands();
        NotifySessionDependentCommands();
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSignInError))]
    public partial string? SignInErrorText { get; set; }

    // ────────────────────────────────────────────────────────────────────────
    // Sign-in / sign-up form fields
    // ────────────────────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInFormVisible))]
    public partial bool ShowSignUp { get; set; }

    partial void OnShowSignUpChanged(bool value)
    {
        SignInErrorText = string.Empty;
        AccountCreated = false;
    }

    [ObservableProperty]
    public partial string? SignInEmail { get; set; }

    [ObservableProperty]
    public partial string? SignUpEmail { get; set; }

    partial void OnSignUpEmailChanged(string? value)
    {
        AccountCreated = false;
    }

    [ObservableProperty]
    public partial string? SignUpFirstName { get; set; }

    [ObservableProperty]
    public partial string? SignUpLastName { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignUpCommand))]
    public partial bool AccountCreated { get; set; }

    // ────────────────────────────────────────────────────────────────────────
    // Tabs
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Selected tab id ("main", "myecus", "devices" or "supported") — drives both
    /// highlighting and which screen the window shows. Defaults to "main".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMainTab))]
    [NotifyPropertyChangedFor(nameof(IsMyEcusTab))]
    [NotifyPropertyChangedFor(nameof(IsMyDevicesTab))]
    [NotifyPropertyChangedFor(nameof(IsSupportedTab))]
    [NotifyPropertyChangedFor(nameof(ShowDetectScreen))]
    [NotifyPropertyChangedFor(nameof(ShowWriteScreen))]
    public partial string CurrentTab { get; set; } = "main";

    partial void OnCurrentTabChanged(string value)
    {
        // Admin accounts have no My ECUs / My Devices tabs; fall back to main.
        if (IsAdmin && (value == "myecus" || value == "devices"))
        {
            CurrentTab = "main";
            return;
        }

        switch (value)
        {
            case "myecus":
                MyEcusVm.LoadAsync(IsDealerOrAdmin && !IsAdmin, _isDiy, CancellationToken.None);
                break;
            case "devices":
                MyDevicesVm.LoadAsync(CancellationToken.None);
                break;
            case "supported":
                SupportedEcusVm.LoadAsync(CancellationToken.None);
                break;
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // Portal presence banner — shown when a portal account is signed in on the
    // web portal in a browser, as a prompt to continue as that account.
    // HasPortalPresence starts false until a real handoff arrives.
    // ────────────────────────────────────────────────────────────────────────

    [ObservableProperty]
    public partial bool HasPortalPresence { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContinueAsPortalAccountLabel))]
    public partial string? PortalPresenceName { get; set; }

    [ObservableProperty]
    public partial string? PortalPresenceEmail { get; set; }

    [RelayCommand(CanExecute = nameof(CanContinueAsPortalAccount), IncludeCancelCommand = true)]
    private async Task ContinueAsPortalAccountAsync(CancellationToken ct)
    {
        if (!CanContinueAsPortalAccount() || IsSigningIn)
        {
            return;
        }

        Logger.LogInformation("Continue as portal account — handing off to the portal sign-in flow.");
        await LaunchWebRegistrationAsync(ct);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetectHintText))]
    [NotifyCanExecuteChangedFor(nameof(DetectEcuCommand))]
    [NotifyCanExecuteChangedFor(nameof(IdentifyEcuCommand))]
    public partial bool IsAdmin { get; set; }
}
