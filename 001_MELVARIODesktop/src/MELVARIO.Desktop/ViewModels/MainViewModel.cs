/*
 * Part of the main window view model: the constructor stores the injected services, fills any
 * optional UI helper that was not passed with a WPF default, and subscribes to portal-presence,
 * session, device, firmware-check, detection and flash-state events. Each event handler runs
 * through the UI dispatcher. State such as sign-in, the selected tab and the write-screen flag is
 * kept in observable properties. Detection text, the status bar and command availability are
 * recomputed from the detection service whenever it raises StateChanged. The write screen is
 * switched only through SetWriteActive, which also locks the My ECUs and My Devices tabs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Bridge;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos;
using MELVARIO.Shared.Dtos.Auth;
using System.Net.Http.Json;
using MELVARIO.Shared.Dtos.Credits;
using MELVARIO.Desktop;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Enums;
using System.Net.Http;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Main application window ViewModel.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IEcuDetectionService _detection;
    private readonly IDeviceService _deviceSvc;
    private readonly IFlashService _flashService;
    private readonly IFlashLogService _flashLog;
    private readonly IEcuService _ecuService;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IAuthService _auth;
    private readonly ISessionGuard _sessionGuard;
    private readonly IServiceProvider _sp;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly MELVARIO.Desktop.Services.Auth.IInstallIdentityService _installId;
    /// <summary>
    /// Nullable because, when not passed in, it is looked up in the service provider and stays null
    /// if nothing is registered.
    /// </summary>
    private readonly IFirmwareUpdateFlow? _firmwareFlow;
    private readonly IWritePreflight? _preflight;
    private readonly IFirmwareCheckService _firmwareCheck;
    private readonly IEcuFlashStateService _flashState;
    private readonly IRcResetService _rcReset;
    private readonly IModelScanConfigService _modelScanConfig;
    private readonly IUiDispatcher _ui;
    private readonly IUserPrompt _prompt;
    private readonly IStockWriteUi _stockUi;
    private readonly IOwnershipTransferService _ownershipTransfer;
    private readonly INominationUi _nominationUi;
    private readonly IWriteEcuLauncher _writeEcuLauncher;
    private readonly IMainDialogs _dialogs;
    /// <summary>
    /// May stay null; then HasPortalPresence stays false and the continue-as-portal command is
    /// never enabled.
    /// </summary>
    private readonly PortalPresence? _portalPresence;
    private string? _firmwareCheckedFor;
    private Guid? _nomineeAccountId;
    private string? _nomineeName;
    private string? _nomineeEmail;
    private string? _inlineCustomerToken;
    private bool _nominationSet;
    private string? _inlineFirstName;
    private string? _inlineLastName;
    private Guid? _operatorAccountId;
    private bool _isDiy;
    /// <summary>
    /// Once set, the LostRecord and Unverifiable messages say the file was already submitted
    /// instead of asking for a read or a fresh detection.
    /// </summary>
    private bool _lostRecordSent;
    private bool _reopenPickerAfterDetection;

    public const string AnonymousApiClient = "melvario-api-anonymous";
    /// <summary>
    /// Asks the account endpoint to include groups that have no members.
    /// </summary>
    private const string AccountMeUrl = "api/v1/accounts/me?includeEmptyGroups=true";

    /// <summary>
    /// These default to a 5-second wait checked every 250 ms, which is about 20 checks. They are
    /// internal and settable, so code in the same assembly can change them.
    /// </summary>
    internal TimeSpan SupplyReadingWait { get; set; } = TimeSpan.FromSeconds(5);
    internal TimeSpan SupplyReadingPoll { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Case-insensitive, so two keys that differ only in letter case count as one entry.
    /// </summary>
    private readonly HashSet<string> _promptedAlnovexKeys = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<CreditBalanceItem> _creditBalances = Array.Empty<CreditBalanceItem>();
    /// <summary>
    /// Always reports a Hardware source.
    /// </summary>
    private readonly IEcuSourceService _fallbackEcuSource = new EcuSourceService(EcuSource.Hardware);
    /// <summary>
    /// Case-insensitive like the sets above, so an identifier already recorded in another letter
    /// case is not added a second time.
    /// </summary>
    private readonly HashSet<string> _foreignDevicePrompted = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _refusedDeviceTold = new(StringComparer.OrdinalIgnoreCase);

    public MainViewModel(
        IEcuDetectionService detection,
        IDeviceService deviceSvc,
        IFlashService flashService,
        IFlashLogService flashLog,
        IEcuService ecuService,
        IHttpClientFactory httpFactory,
        IAuthService auth,
        ISessionGuard sessionGuard,
        IServiceProvider sp,
        Microsoft.Extensions.Configuration.IConfiguration config,
        MELVARIO.Desktop.Services.Auth.IInstallIdentityService installId,
        IFirmwareCheckService firmwareCheck,
        IEcuFlashStateService flashState,
        IRcResetService rcReset,
        IModelScanConfigService modelScanConfig,
        MyEcusViewModel myEcusVm,
        MyDevicesViewModel myDevicesVm,
        SupportedEcusViewModel supportedEcusVm,
        IUiDispatcher? ui = null,
        IUserPrompt? prompt = null,
        IStockWriteUi? stockUi = null,
        INominationUi? nominationUi = null,
        IWriteEcuLauncher? writeEcuLauncher = null,
        IMainDialogs? dialogs = null,
        IFirmwareUpdateFlow? firmwareFlow = null,
        IWritePreflight? preflight = null,
        IOwnershipTransferService? ownershipTransfer = null,
        PortalPresence? portalPresence = null)
    {
        // An explicit argument wins over the service provider; the `as` cast yields null when
        // nothing is registered.
        _portalPresence = portalPresence ?? sp.GetService(typeof(PortalPresence)) as PortalPresence;
        _ownershipTransfer = ownershipTransfer ?? new OwnershipTransferService(httpFactory);
        _ui = ui ?? new WpfUiDispatcher();
        // The Changed handler is marshalled through _ui, so RefreshPortalPresence always runs on
        // the dispatcher, even when the event comes from elsewhere.
        if (_portalPresence is not null)
            _portalPresence.Changed += () => _ui.Invoke(RefreshPortalPresence);
        _prompt = prompt ?? new WpfUserPrompt();
        _stockUi = stockUi ?? new WpfStockWriteUi();
        _nominationUi = nominationUi ?? new WpfNominationUi(httpFactory);
        _writeEcuLauncher = writeEcuLauncher ?? new WriteEcuLauncher(sp);
        _dialogs = dialogs ?? new WpfMainDialogs(httpFactory, ecuService, config);
        _detection = detection;
        _deviceSvc = deviceSvc;
        _flashService = flashService;
        _flashLog = flashLog;
        _ecuService = ecuService;
        _httpFactory = httpFactory;
        _auth = auth;
        _sessionGuard = sessionGuard;
        _sp = sp;
        _config = config;
        _installId = installId;
        // Same pattern as portal presence: a null argument falls back to the service provider, and
        // the field may end up null.
        _firmwareFlow = firmwareFlow ?? sp.GetService(typeof(IFirmwareUpdateFlow)) as IFirmwareUpdateFlow;
        _preflight = preflight ?? sp.GetService(typeof(IWritePreflight)) as IWritePreflight;
        _firmwareCheck = firmwareCheck;
        _flashState = flashState;
        _rcReset = rcReset;
        _modelScanConfig = modelScanConfig;
        // Called last among the setup steps so the initial presence values and the command's
        // CanExecute state are set before the view binds.
        RefreshPortalPresence();

        MyEcusVm = myEcusVm;
        MyDevicesVm = myDevicesVm;
        SupportedEcusVm = supportedEcusVm;
        // The My ECUs tab raises these callbacks and this view model handles them. Service-email
        // confirmation is forwarded field by field to the main dialogs.
        MyEcusVm.OnReturnToStockRequested = ReturnToStockFromMyEcus;
        MyEcusVm.OnTransferOutRequested = OpenTransferOutFromMyEcus;
        MyEcusVm.ConfirmServiceEmailSend = info =>
            _dialogs.ConfirmServiceEmail(info.Recipient, info.EcuModel, info.Tune, info.Heading, info.Message);

        AccountPanel.ChangeNominationRequested = () => OpenNomination();
        AccountPanel.RefreshCreditsRequested = () => RefreshCreditBalancesAsync();

        // Every subscription below routes its work through _ui.Invoke, so bound properties and
        // commands are changed on the dispatcher.
        _sessionGuard.SessionExpired += (_, _) => _ui.Invoke(OnSessionExpiredAsync);
        _deviceSvc.StateChanged += (_, args) => _ui.Invoke(() => OnDeviceStateChanged(args));
        _firmwareCheck.ResultChanged += (_, result) => _ui.Invoke(() => ApplyFirmwareCheckLabel(result));

        // The handler is assigned before the first UpdateFromDevice, so the panel starts with both
        // its transfer action and the current device state.
        DevicePanel.RequestTransferHandler = RunDeviceTransferAsync;
        DevicePanel.UpdateFromDevice(_deviceSvc);

        _detection.StateChanged += (_, _) => _ui.Invoke(OnDetectionStateChanged);
        // NotBusy also depends on _writeScreenActive, so SetWriteActive repeats this same set of
        // refreshes when the write screen opens or closes.
        _flashState.StateChanged += (_, _) => _ui.Invoke(() =>
        {
            NotifyDeviceDependentCommands();
            NotifyDetectionDependentCommands();
            NotifySessionDependentCommands();
            OnPropertyChanged(nameof(IsEcuOperationIdle));
            AccountPanel.IsIdle = NotBusy;
            AccountPanel.CanRefreshCredits = NoOperationRunning;
        });
    }

    /// <summary>Attempts a silent sign-in at startup; failures leave the user signed out.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Setting this disables the sign-in, sign-up and portal commands through
        // NotifyCanExecuteChangedFor; the finally block re-enables them even after a cancellation
        // or an exception.
        IsSigningIn = true;
        try
        {
            // A null user means no silent session was available, so the account data is not loaded
            // and the user stays signed out.
            var user = await _auth.TrySilentSignInAsync(ct);
            if (user is not null)
                await PopulateAccountFromApiAsync(user, ct);
        }
        catch (Exception)
        {
            // Silent sign-in is best-effort.
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// Depends only on the flash state. For example, with no flash running but the write screen
    /// open, this is true while NotBusy is false, so refreshing credits stays allowed while the
    /// account panel is not idle.
    /// </summary>
    private bool NoOperationRunning => !_flashState.IsActive;

    private bool NotBusy => NoOperationRunning && !_writeScreenActive;

    public bool IsEcuOperationIdle => NoOperationRunning;

    // ───────────────────────────────────────────────────────────
    // Observable state
    // ───────────────────────────────────────────────────────────

    [ObservableProperty]
    private AccountPanelViewModel _accountPanel = new();

    [ObservableProperty]
    private DevicePanelViewModel _devicePanel = new();

    [ObservableProperty]
    private DetectedEcuPanelViewModel _detectedEcuPanel = new();

    /// <summary>Host for the Write ECU screen.</summary>
    [ObservableProperty]
    private WriteEcuViewModel? _writeEcuVm;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetectHintText))]
    [NotifyCanExecuteChangedFor(nameof(DetectEcuCommand))]
    [NotifyCanExecuteChangedFor(nameof(IdentifyEcuCommand))]
    private bool _isAdmin;

    /// <summary>
    /// True when the signed-in account is a Dealer or Admin.
    /// </summary>
    [ObservableProperty]
    private bool _isDealerOrAdmin;

    /// <summary>
    /// Starts true, so the non-admin view applies before any sign-in. It is a separate field and is
    /// not computed from IsAdmin.
    /// </summary>
    [ObservableProperty]
    private bool _isNotAdmin = true;

    /// <summary>True while a sign-in is in flight. Re-notifies the RelayCommands
    /// that read it via CanExecute.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(SignUpCommand), nameof(CreateAccountCommand), nameof(CancelSignInFlowCommand), nameof(ContinueAsPortalAccountCommand))]
    private bool _isSigningIn;

    /// <summary>True once signed in via API — drives the login screen vs main tabs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    private bool _isSignedIn;

    [ObservableProperty]
    private string _signedInText = "Not signed in";

    /// <summary>Non-empty when the login screen should show an error message.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInError))]
    private string _signInErrorText = string.Empty;

    /// <summary>True when the error banner on the login screen should be displayed.</summary>
    public bool IsSignInError => !string.IsNullOrEmpty(SignInErrorText);

    /// <summary>True while the sign-up form is not showing.</summary>
    public bool IsSignInFormVisible => !ShowSignUp;

    [ObservableProperty]
    private string _signInEmail = string.Empty;

    [ObservableProperty]
    private string _signUpEmail = string.Empty;

    [ObservableProperty]
    private string _signUpFirstName = string.Empty;

    [ObservableProperty]
    private string _signUpLastName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignInFormVisible))]
    private bool _showSignUp;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignUpCommand))]
    private bool _accountCreated;

    [ObservableProperty]
    private bool _hasPortalPresence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContinueAsPortalAccountLabel))]
    private string _portalPresenceName = string.Empty;

    [ObservableProperty]
    private string _portalPresenceEmail = string.Empty;

    /// <summary>
    /// CanExecute guard that turns false for as long as IsSigningIn is true.
    /// </summary>
    private bool CanSignIn() => !IsSigningIn;

    /// <summary>
    /// With no presence the name is empty, so the label reads just "Continue as ".
    /// </summary>
    public string ContinueAsPortalAccountLabel => "Continue as " + PortalPresenceName;

    /// <summary>
    /// Copies the current announcement, or empty values when there is none, into the bound
    /// properties, then re-evaluates the continue-as-portal command.
    /// </summary>
    private void RefreshPortalPresence()
    {
        var announce = _portalPresence?.Current;
        HasPortalPresence = announce is not null;
        PortalPresenceName = announce?.Name ?? string.Empty;
        PortalPresenceEmail = announce?.Email ?? string.Empty;
        ContinueAsPortalAccountCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Requires both a portal announcement and no sign-in in flight.
    /// </summary>
    private bool CanContinueAsPortalAccount() => HasPortalPresence && !IsSigningIn;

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
    private string _currentTab = "main";

    public bool IsSignedOut => !IsSignedIn;
    /// <summary>
    /// The setters act only on true. When a radio-style control unchecks the old tab, the false
    /// write is ignored, and the newly checked tab sets CurrentTab. For example, choosing Devices
    /// sets CurrentTab to "devices".
    /// </summary>
    public bool IsMainTab { get => CurrentTab == "main"; set { if (value) CurrentTab = "main"; } }
    public bool IsMyEcusTab { get => CurrentTab == "myecus"; set { if (value) CurrentTab = "myecus"; } }
    public bool IsMyDevicesTab { get => CurrentTab == "devices"; set { if (value) CurrentTab = "devices"; } }
    public bool IsSupportedTab { get => CurrentTab == "supported"; set { if (value) CurrentTab = "supported"; } }

    // Main tab: detect screen until Write ECU replaces it. Write-mode flag is set by SetWriteActive.
    private bool _writeScreenActive;
    /// <summary>
    /// On any tab other than "main", both of these are false; on "main", exactly one is true.
    /// </summary>
    public bool ShowDetectScreen => CurrentTab == "main" && !_writeScreenActive;
    public bool ShowWriteScreen => CurrentTab == "main" && _writeScreenActive;

    /// <summary>
    /// _writeScreenActive is a plain field with no change notification, so every change must go
    /// through here to refresh the screen flags, the command states and the account panel.
    /// </summary>
    private void SetWriteActive(bool active)
    {
        _writeScreenActive = active;
        OnPropertyChanged(nameof(ShowDetectScreen));
        OnPropertyChanged(nameof(ShowWriteScreen));
        NotifyDeviceDependentCommands();
        NotifyDetectionDependentCommands();
        AccountPanel.IsIdle = NotBusy;
        AccountPanel.CanRefreshCredits = NoOperationRunning;
        // While the write screen is open, operations on the My ECUs and My Devices tabs are
        // locked.
        MyEcusVm.OperationsLocked = active;
        MyDevicesVm.OperationsLocked = active;
    }

    /// <summary>
    /// Closes the Write ECU screen and returns to Detect ECU.
    /// </summary>
    private void CloseWriteScreen()
    {
        // Drops the hosted Write ECU view model first, then shows the detect screen again and
        // unlocks the other tabs.
        WriteEcuVm = null;
        SetWriteActive(false);
    }

    public MyEcusViewModel MyEcusVm { get; }
    public MyDevicesViewModel MyDevicesVm { get; }
    public SupportedEcusViewModel SupportedEcusVm { get; }
    /// <summary>
    /// Recomputed on each read from the device readiness. It is re-raised when IsAdmin changes and
    /// after each detection change. Any readiness value not listed falls through to the "connect
    /// programmer" text.
    /// </summary>
    public string DetectHintText =>
        _deviceSvc.CurrentReadiness switch
        {
            DeviceReadiness.Ready =>
                IsAdmin ? "Admin on a ready device: Detect ECU and Direct Write are both enabled — Direct Write needs no prior detection." : "Press Detect ECU to read the connected unit.",
            DeviceReadiness.Attention => "Programmer needs attention — see Device panel.",
            DeviceReadiness.Disabled => "Programmer disabled — contact Talbetro.",
            _ => "Connect programmer device to enable detection.",
        };

    public string DetectionStateMessage
    {
        get
        {
            // The checks run in priority order: no resolution gives an empty message, then a block
            // reason, then admin, then an unknown model, then the status. For example, an admin
            // whose result carries a block reason sees the blocked message, not the admin one.
            if (_detection.Resolution is not { } r) return string.Empty;

            if (r.BlockReason is not null) return $"Action blocked: {r.BlockReason}";

            if (IsAdmin) return "Admin sign-in — read-only + recovery set only. Direct Write available under Admin Tools. No licensed flashing.";

            // The unknown-ECU state takes priority over the status switch, so the missing model
            // number is shown whatever status was resolved.
            if (_detection.State == EcuDetectionState.UnknownEcu)
                return $"Unknown ECU — model \"{_detection.UnknownModelNumber}\" isn't in the " +
                       "catalogue. Identify it below and submit it to Talbetro so support can be added.";

            // For LostRecord the text depends on _lostRecordSent and then on device readiness. For
            // Unverifiable, a resolved ECU record always gives the no-flash message, whatever the
            // submission flag says.
            return r.Status switch
            {
                EcuStatus.Licensed
                    => "Licensed ECU detected. Select an action to continue.",
                EcuStatus.Unlicensed
                    => "New (unlicensed) ECU detected. Select Write ECU to perform a new flash.",
                EcuStatus.LostRecord
                    => "Lost Record: This ECU's licence is intact but its record is missing. " +
                       (_lostRecordSent
                            ? "The ECU file has been successfully submitted to Talbetro for review. Contact Talbetro for further updates."
                            : DeviceReadyOrSimulated
                                ? "The ECU file will be Read and submitted to Talbetro for review."
                                : "The ECU file will be Read and submitted to Talbetro for review once a ready programmer is connected; detect again."),
                EcuStatus.Unverifiable
                    => "Unverifiable key — this ECU's licence key couldn't be authenticated. " +
                       (r.Ecu is not null
                            ? "A new flash isn't offered; contact Talbetro."
                            : _lostRecordSent
                                ? "Its read-back has been sent to Talbetro for review; nothing further until Talbetro acts."
                                : "Connect a ready programmer and detect again to send it to Talbetro for review."),
                _ => "ECU detected.",
            };
        }
    }

    /// <summary>
    /// Shows the current resolution in the Detected ECU panel (or clears it) and refreshes
    /// everything that reads the detection.
    /// </summary>
    private void OnDetectionStateChanged()
    {
        // Repackages the resolution fields into a DetectionResultDto for the panel. modelKnown is
        // true only when the resolution carries an EcuModelId.
        if (_detection.Resolution is { } r)
        {
            DetectedEcuPanel.UpdateFromResult(
                new DetectionResultDto(r.Status, r.Ecu, r.Commands, r.BlockReason),
                r.ModelNumber, r.IsAlnovexLicensed, r.RecognisedLicenceGroupName, r.EntitledGroups,
                r.DuplicateAlnovexKey, r.EngineName, r.ChecksumType, modelKnown: r.EcuModelId is not null);
        }
        else
        {
            // With no resolution the panel is cleared, which makes StatusBarEcuText fall back to
            // its "press Detect ECU" text.
            DetectedEcuPanel.Reset();
        }
        // These are computed properties with no notification of their own, so they are raised here
        // after the panel update they read from.
        OnPropertyChanged(nameof(DetectionStateMessage));
        OnPropertyChanged(nameof(IsUnknownEcuDetected));
        OnPropertyChanged(nameof(StatusBarEcuText));
        OnPropertyChanged(nameof(DetectHintText));
        NotifyDetectionDependentCommands();
    }

    public string StatusBarEcuText
    {
        get
        {
            // Reads the panel rather than the detection service, so it is correct only after
            // OnDetectionStateChanged has updated or reset the panel.
            if (!DetectedEcuPanel.HasDetection)
                return "Ready — press Detect ECU";
            return "ECU detected";
        }
    }
}
