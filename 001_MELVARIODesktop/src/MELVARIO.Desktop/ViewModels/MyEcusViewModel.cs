/*
 * Loads the user's own ECUs and, for dealers, a paged and searchable list of ECUs they have worked
 * on, then keeps the action flags and hint text in step with the selected row. LoadAsync sets the
 * role flags and calls RefreshAsync, which maps service DTOs into rows, tags and floats the
 * detected ECU, and then loads the managed page. Detection and flash-state events are run on the
 * UI dispatcher and re-run the tagging and the gating. At most one row is selected across both
 * lists, because each selection handler clears the other list's selection. Return to Stock,
 * Transfer Out and the email confirmation are passed to callback properties that the host sets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.ActivityLog;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Drives the My ECUs tab: self-owned + (dealer) managed lists, command-action state.
/// </summary>
public partial class MyEcusViewModel : ObservableObject
{
    private readonly IEcuService _ecuService;
    /// <summary>
    /// Its Resolution supplies the licence key that marks the connected ECU's row, and the Commands
    /// flags that gate actions on that row.
    /// </summary>
    private readonly IEcuDetectionService _detection;
    /// <summary>
    /// IsActive feeds NotBusy, so an active flash disables Return to Stock and Transfer Out.
    /// </summary>
    private readonly IEcuFlashStateService _flashState;
    private readonly ILogger<MyEcusViewModel> _log;
    private readonly IUiDispatcher _ui;

    /// <summary>
    /// Set from outside; while true, UpdateCommandState disables all four actions whichever row is
    /// selected.
    /// </summary>
    [ObservableProperty] private bool _operationsLocked;
    [ObservableProperty] private ObservableCollection<EcuListRow> _selfOwnedRows = new();
    [ObservableProperty] private ObservableCollection<EcuListRow> _managedRows = new();
    /// <summary>
    /// The two selections are mutually exclusive: setting one to a row clears the other in the
    /// change handlers below.
    /// </summary>
    [ObservableProperty] private EcuListRow? _selectedSelfRow;
    [ObservableProperty] private EcuListRow? _selectedManagedRow;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorText;
    [ObservableProperty] private bool _isDealer;
    /// <summary>
    /// Assigned only in LoadAsync, where it is true for dealers or DIY accounts; it decides whether
    /// an own row that is not detected can be transferred out.
    /// </summary>
    [ObservableProperty] private bool _canDivest;
    [ObservableProperty] private bool _canReturnToStock;
    [ObservableProperty] private bool _canTransferOut;
    [ObservableProperty] private bool _canSendServiceEmail;
    [ObservableProperty] private bool _canResendActivation;
    [ObservableProperty] private string _commandHint = "Select a row to see available actions.";

    public IReadOnlyList<int> PageSizeOptions { get; } = [10, 25, 50, 100];
    [ObservableProperty] private string _managedSearch = "";

    /// <summary>
    /// Changing this resets the page to 1 and starts a reload through OnManagedPageSizeChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManagedTotalPages))]
    [NotifyPropertyChangedFor(nameof(ManagedPageLabel))]
    [NotifyPropertyChangedFor(nameof(CanManagedPrev))]
    [NotifyPropertyChangedFor(nameof(CanManagedNext))]
    private int _managedPageSize = 10;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManagedTotalPages))]
    [NotifyPropertyChangedFor(nameof(ManagedPageLabel))]
    [NotifyPropertyChangedFor(nameof(CanManagedPrev))]
    [NotifyPropertyChangedFor(nameof(CanManagedNext))]
    private int _managedPage = 1;

    /// <summary>
    /// Comes from the server's TotalCount after each managed load and drives the page label and the
    /// Prev/Next flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManagedTotalPages))]
    [NotifyPropertyChangedFor(nameof(ManagedPageLabel))]
    [NotifyPropertyChangedFor(nameof(CanManagedPrev))]
    [NotifyPropertyChangedFor(nameof(CanManagedNext))]
    private int _managedTotalCount;

    // Command gating: no start while a flash is active or operations are locked.
    private bool NotBusy => !_flashState.IsActive && !OperationsLocked;

    public bool HasError => ErrorText != null;

    /// <summary>
    /// For example, 23 rows at size 10 gives Ceiling(2.3) = 3 pages; 0 rows gives Max(1, 0) = 1, so
    /// the label reads "Page 1 of 1 · 0 total" and Next stays off.
    /// </summary>
    public int ManagedTotalPages => Math.Max(1, (int)Math.Ceiling(ManagedTotalCount / (double)ManagedPageSize));
    public string ManagedPageLabel => $"Page {ManagedPage} of {ManagedTotalPages} · {ManagedTotalCount} total";
    public bool CanManagedPrev => ManagedPage > 1;
    public bool CanManagedNext => ManagedPage < ManagedTotalPages;

    /// <summary>
    /// Becomes true only after RefreshAsync succeeds, and Reset sets it back to false.
    /// </summary>
    public bool IsLoaded { get; private set; }

    public Action? OnReturnToStockRequested { get; set; }
    public Action<Guid, string, string>? OnTransferOutRequested { get; set; }

    /// <summary>Confirms a service email send: return true to proceed.</summary>
    public Func<ServiceEmailConfirmInfo, bool>? ConfirmServiceEmailSend { get; set; }

    /// <summary>
    /// Without a dispatcher, a WpfUiDispatcher is created.
    /// </summary>
    public MyEcusViewModel(
        IEcuService ecuService,
        IEcuDetectionService detection,
        IEcuFlashStateService flashState,
        ILogger<MyEcusViewModel> log,
        IUiDispatcher? ui = null)
    {
        _ecuService = ecuService;
        _detection = detection;
        _flashState = flashState;
        _log = log;
        _ui = ui ?? new WpfUiDispatcher();

        // The handlers touch bound collections and properties, so both events are routed through
        // the UI dispatcher before doing any work.
        _detection.StateChanged += (_, _) => _ui.Invoke(RefreshDetectedTag);
        _flashState.StateChanged += (_, _) => _ui.Invoke(() => UpdateCommandState(SelectedSelfRow ?? SelectedManagedRow));
    }

    public async Task LoadAsync(bool isDealer, bool isDiy = false, CancellationToken ct = default)
    {
        IsDealer = isDealer;
        CanDivest = isDealer || isDiy;
        await RefreshAsync(ct);
    }

    /// <summary>
    /// Clears data, selection, search and paging but keeps IsDealer, CanDivest and the page size;
    /// UpdateCommandState(null) turns every action off.
    /// </summary>
    public void Reset()
    {
        IsLoaded = false;
        SelfOwnedRows.Clear();
        ManagedRows.Clear();
        SelectedSelfRow = null;
        SelectedManagedRow = null;
        ErrorText = null;
        ManagedSearch = "";
        ManagedPage = 1;
        ManagedTotalCount = 0;
        UpdateCommandState(null);
    }

    /// <summary>
    /// Exposed as RefreshCommand and also awaited by LoadAsync.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        ErrorText = null;
        try
        {
            // The own list is requested with fixed arguments 1, 100 and no search text, so it has
            // no paging or search controls of its own.
            var self = await _ecuService.GetMyEcusAsync(1, 100, null, ct);
            SelfOwnedRows.Clear();
            foreach (var row in self.Items.Select(MapSelfRow))
                SelfOwnedRows.Add(row);

            // Runs before the managed load so that own rows are tagged even for non-dealers;
            // LoadManagedAsync runs it again once the managed rows exist.
            RefreshDetectedTag();

            if (IsDealer)
            {
                // A full refresh always returns the managed list to its first page.
                ManagedPage = 1;
                await LoadManagedAsync(ct);
            }

            // Not reached when a call throws, so a failed load leaves IsLoaded false and shows the
            // message in ErrorText.
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "My ECUs load failed");
            ErrorText = $"Failed to load ECUs: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does no error handling itself; RefreshAsync and ReloadManagedAsync catch its exceptions.
    /// Blank search text is sent as null, and other text is trimmed.
    /// </summary>
    private async Task LoadManagedAsync(CancellationToken ct = default)
    {
        var worked = await _ecuService.GetWorkedOnEcusAsync(ManagedPage, ManagedPageSize,
            string.IsNullOrWhiteSpace(ManagedSearch) ? null : ManagedSearch.Trim(), ct);

        ManagedRows.Clear();
        foreach (var row in worked.Items.Select(MapManagedRow))
            ManagedRows.Add(row);
        ManagedTotalCount = worked.TotalCount;
        // The selection is cleared because the previous row object is gone; the RefreshDetectedTag
        // call below may select the detected row again.
        SelectedManagedRow = null;

        RefreshDetectedTag();
    }

    /// <summary>
    /// Does nothing for non-dealers. It wraps a managed-only load with the loading flag and its own
    /// error message, leaving the own list untouched.
    /// </summary>
    private async Task ReloadManagedAsync()
    {
        if (!IsDealer) return;
        IsLoading = true;
        ErrorText = null;
        try { await LoadManagedAsync(); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Managed ECUs load failed");
            ErrorText = $"Failed to load managed ECUs: {ex.Message}";
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task SearchManagedAsync()
    {
        // A new search always starts from the first page.
        ManagedPage = 1;
        await ReloadManagedAsync();
    }

    [RelayCommand]
    private async Task ManagedPrevAsync()
    {
        // The generated commands have no CanExecute, so these bounds checks are what keep the page
        // inside 1..ManagedTotalPages.
        if (ManagedPage <= 1) return;
        ManagedPage--;
        await ReloadManagedAsync();
    }

    [RelayCommand]
    private async Task ManagedNextAsync()
    {
        if (ManagedPage >= ManagedTotalPages) return;
        ManagedPage++;
        await ReloadManagedAsync();
    }

    [RelayCommand]
    private void ReturnToStock() => OnReturnToStockRequested?.Invoke();

    [RelayCommand]
    private void TransferOut()
    {
        // Uses only the own-list selection; a managed selection leaves SelectedSelfRow null, so
        // nothing happens.
        var row = SelectedSelfRow;
        if (row == null) return;
        OnTransferOutRequested?.Invoke(row.LicenceKey, row.EcuModel, row.Engine);
    }

    /// <summary>Sends the selected managed row's owner a service email, once the operator confirms it.</summary>
    [RelayCommand]
    private async Task SendServiceEmailAsync()
    {
        var row = SelectedManagedRow;
        if (row is null || !CanSendServiceEmail) return;
        // With no confirmation callback set, the comparison with true fails and nothing is sent.
        if (ConfirmServiceEmailSend?.Invoke(new ServiceEmailConfirmInfo(row.Owner, row.EcuModel, row.CurrentTune)) != true) return;
        try
        {
            await _ecuService.SendServiceEmailAsync(row.LicenceKey);
            // This success text lasts until the next UpdateCommandState call rewrites the hint.
            CommandHint = "Service email sent to the owner.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Service email send failed");
            // Resets the hint so an earlier success message is not shown alongside the new error.
            ClearSuccessHint();
            ErrorText = $"Could not send the service email: {ex.Message}";
        }
    }

    private void ClearSuccessHint()
    {
        CommandHint = "Select a row to see available actions.";
    }

    private void RefreshDetectedTag()
    {
        // When nothing is detected, the key is null and every row's IsDetected flag is cleared.
        var detectedKey = _detection.Resolution?.Ecu?.LicenceKey;
        FloatAndSelectDetected(SelfOwnedRows, detectedKey, isSelf: true);
        FloatAndSelectDetected(ManagedRows, detectedKey, isSelf: false);
        UpdateCommandState(SelectedSelfRow ?? SelectedManagedRow);
    }

    /// <summary>
    /// Recomputes IsDetected on every row, moves the match to index 0 and selects it. If the key
    /// appears more than once, the last match wins. When the detected ECU is in both lists, the
    /// managed call runs second, so its selection wins and clears the own-list selection.
    /// </summary>
    private void FloatAndSelectDetected(ObservableCollection<EcuListRow> rows, Guid? detectedKey, bool isSelf)
    {
        EcuListRow? match = null;
        foreach (var row in rows)
        {
            row.IsDetected = detectedKey.HasValue && row.LicenceKey == detectedKey.Value;
            if (row.IsDetected)
                match = row;
        }

        if (match is null) return;

        var idx = rows.IndexOf(match);
        if (idx > 0)
            rows.Move(idx, 0);

        if (isSelf)
            SelectedSelfRow = match;
        else
            SelectedManagedRow = match;
    }

    partial void OnOperationsLockedChanged(bool value) => UpdateCommandState(SelectedSelfRow ?? SelectedManagedRow);
    /// <summary>
    /// Clearing the other selection first runs that handler with null, which resets the flags;
    /// UpdateCommandState(value) then sets the final state for this row.
    /// </summary>
    partial void OnSelectedSelfRowChanged(EcuListRow? value)
    {
        if (value is not null) SelectedManagedRow = null;
        UpdateCommandState(value);
    }

    partial void OnSelectedManagedRowChanged(EcuListRow? value)
    {
        if (value is not null) SelectedSelfRow = null;
        UpdateCommandState(value);
    }

    /// <summary>
    /// Checks run in a fixed order: no row, locked operations, managed row, detected own row, then
    /// own row not detected. Transfer Out is never enabled for managed rows, and Return to Stock
    /// only for a detected row.
    /// </summary>
    private void UpdateCommandState(EcuListRow? row)
    {
        if (row is null)
        {
            CanReturnToStock = false;
            CanTransferOut = false;
            CanSendServiceEmail = false;
            CanResendActivation = false;
            CommandHint = "Select a row to see available actions.";
            return;
        }

        if (OperationsLocked)
        {
            CanReturnToStock = false;
            CanTransferOut = false;
            CanSendServiceEmail = false;
            CanResendActivation = false;
            CommandHint = "Cancel the tune picker on the Main tab to act on this list.";
            return;
        }

        // The string "managed" is the Section value set in MapManagedRow.
        if (row.Section == "managed")
        {
            CanSendServiceEmail = true;
            // Resend Activation is offered only while the owner's email is not verified.
            CanResendActivation = !row.OwnerEmailVerified;
            // A managed row can only be returned to stock when it is the detected ECU, the
            // detection commands allow it and nothing is busy.
            if (row.IsDetected && _detection.Resolution is { } ctx)
            {
                CanReturnToStock = ctx.Commands.CanReturnToStock && NotBusy;
                CanTransferOut = false;
            }
            else
            {
                CanReturnToStock = false;
                CanTransferOut = false;
            }

            CommandHint = CanReturnToStock
                ? "Acts on the detected ECU. ECU Transfer Out applies to your own ECUs only."
                : row.OwnerEmailVerified
                    ? "Managed ECU — Send Service Email available. Return to Stock needs this ECU connected and detected."
                    : "Managed ECU — Send Service Email and Resend Activation Email available. "
                      + "Return to Stock needs this ECU connected and detected.";
            return;
        }

        // For the detected own row, the detection result decides both actions, and each also needs
        // NotBusy.
        if (row.IsDetected && _detection.Resolution is { } resolution)
        {
            CanReturnToStock = resolution.Commands.CanReturnToStock && NotBusy;
            CanTransferOut = resolution.Commands.CanTransferOut && NotBusy;
            CanSendServiceEmail = false;
            CanResendActivation = false;
            CommandHint = CanReturnToStock || CanTransferOut
                ? "Acts on the detected ECU."
                : "Actions blocked — see Device panel for details.";
            return;
        }

        CanReturnToStock = false;
        // IsLocked on own rows comes from NeedsAttention in MapSelfRow, so a row that needs
        // attention cannot be transferred out.
        CanTransferOut = CanDivest && !row.IsLocked && NotBusy;
        CanSendServiceEmail = false;
        CanResendActivation = false;
        CommandHint = !CanDivest
            ? "This account's My ECUs is read-only here — divest an ECU with ECU Transfer Out on the Web Portal."
            : row.IsLocked
                ? "Row locked — a pending action is in progress."
                : "Return to Stock requires this ECU to be connected and detected.";
    }

    partial void OnManagedPageSizeChanged(int value)
    {
        ManagedPage = 1;
        // The call is not awaited; ReloadManagedAsync catches load failures itself and reports
        // them through ErrorText.
        _ = ReloadManagedAsync();
    }

    /// <summary>
    /// A missing tune shows as "Stock" and a missing status as "—". NeedsAttention sets both the
    /// attention note and IsLocked, and ReturnedToStock is true whenever RtsVerifiedAt has a value.
    /// </summary>
    private static EcuListRow MapSelfRow(MyEcuDto dto) => new()
    {
        LicenceKey = dto.LicenceKey ?? Guid.Empty,
        Section = "self",
        EcuModel = dto.EcuModel,
        Engine = dto.Engine,
        CurrentTune = dto.InstalledTune ?? "Stock",
        TuneStatus = dto.TuneStatus ?? "—",
        LastFlashedAt = dto.LastFlashedAt,
        AttentionNote = dto.NeedsAttention ? "Needs attention" : "—",
        IsLocked = dto.NeedsAttention,
        ReturnedToStock = dto.RtsVerifiedAt != null,
        LicenceGroup = dto.LicenceGroup ?? "",
        IsSupercharged = dto.IsSupercharged,
        HpRating = dto.HpRating,
        FuelGrade = dto.FuelGrade,
        RpmLimit = dto.RpmLimit,
        VersionLabel = dto.VersionLabel,
        CoveredGroups = dto.CoveredGroups
    };

    /// <summary>
    /// Managed rows are never locked and carry the owner's name and email status, which
    /// UpdateCommandState uses for the email actions.
    /// </summary>
    private static EcuListRow MapManagedRow(WorkedOnEcuDto dto) => new()
    {
        LicenceKey = dto.LicenceKey,
        Section = "managed",
        EcuModel = dto.EcuModel,
        Engine = dto.Engine,
        CurrentTune = dto.InstalledTune ?? "Stock",
        TuneStatus = dto.TuneStatus ?? "—",
        Owner = dto.OwnerName,
        OwnerEmailVerified = dto.OwnerEmailVerified,
        LastFlashedAt = dto.LastFlashedAt,
        AttentionNote = "—",
        IsLocked = false,
        ReturnedToStock = dto.RtsVerifiedAt != null,
        LicenceGroup = dto.LicenceGroup ?? "",
        IsSupercharged = dto.IsSupercharged,
        HpRating = dto.HpRating,
        FuelGrade = dto.FuelGrade,
        RpmLimit = dto.RpmLimit,
        VersionLabel = dto.VersionLabel,
        CoveredGroups = dto.CoveredGroups
    };
}
