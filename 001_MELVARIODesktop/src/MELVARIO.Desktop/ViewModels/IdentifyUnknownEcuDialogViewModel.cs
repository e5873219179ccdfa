using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// Pick the engine and BIN model that describe a submitted ROM whose ECU model number we don't recognise. Loads
/// the whole engine library and model library, lets the operator filter by manufacturer, device family and engine,
/// and exposes the chosen engine / model ids on <see cref="SuggestedEngineId"/> and <see cref="SuggestedEcuModelId"/>.
/// The caller reads those after <see cref="CloseAction"/> reports a confirm.
/// </summary>
/// <remarks>
/// Device families come straight from the first three characters of the ECU model number (e.g. "MA1060R-6-0").
/// </remarks>
public partial class IdentifyUnknownEcuDialogViewModel : ObservableObject
{
    private readonly IEcuService _ecuService;

    /// <summary>
    /// The ECU model number the dialog was opened with. Read-only when one was supplied; editable when the
    /// caller had none and the operator has to type it in.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyPropertyChangedFor(nameof(ReportedModelNumberLooksWrong))]
    private string _reportedModelNumber;

    /// <summary>Standard Bosch ECU part number length after stripping spaces / punctuation.</summary>
    private const int BinPartNumberLength = 10;

    /// <summary>True when the dialog was opened without a model number, so the operator has to enter one.</summary>
    public bool IsReportedModelNumberEditable { get; }

    /// <summary>
    /// True once the part number is read-only - the inverse of <see cref="IsReportedModelNumberEditable"/>.
    /// Drives the "known value" colour in the view.
    /// </summary>
    public bool IsReportedModelNumberKnown => !IsReportedModelNumberEditable;

    /// <summary>
    /// Strip everything that isn't a letter or digit and upper-case what's left. The library's BIN ECU model
    /// number isn't fixed-format - spaces, dashes and other punctuation turn up - so the comparison has to
    /// canonicalise rather than expect the operator to match the stored punctuation byte for byte.
    /// </summary>
    internal static string NormalisePartNumber(string? raw)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Example: " 0
        // 261 s04-123" becomes "0261S04123", 10 characters. Null or all-punctuation input gives
        // "".
        return new string((raw ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// True when the editable part number doesn't normalise to the standard Bosch 10-digit length. A soft cue
    /// (the box goes amber), never a hard block - a genuine short-form identifier is allowed through.
    /// </summary>
    public bool ReportedModelNumberLooksWrong =>
        IsReportedModelNumberEditable
        && ReportedModelNumber.Trim().Length > 0
        && NormalisePartNumber(ReportedModelNumber).Length != BinPartNumberLength;

    /// <summary>
    /// First three characters of the reported ECU model number, used to narrow the model list to "things this
    /// device family could plausibly write". Matched case-insensitively because the BIN's Model String is sometimes
    /// written "ma1060r-6-0" rather than "MA1060R-6-0" and we don't want to falsely miss the match.
    /// </summary>
    internal string FamilyPrefix => ReportedModelNumber.Length >= 3 ? ReportedModelNumber[..3] : ReportedModelNumber;

    /// <summary>Sentinel first entry in the Engine picker, lets the operator skip the engine constraint.</summary>
    internal static readonly EngineDto AnyEngine = new(
        Guid.Empty, "All engine models", "",
        DisplacementCc: null, CylinderCount: null, IsActive: true,
        CreatedAt: default, UpdatedAt: default);

    /// <summary>Sentinel first entry in the Manufacturer picker, shows engines from every manufacturer at once.</summary>
    internal const string AllManufacturers = "All manufacturers";

    /// <summary>
    /// Every engine the operator could choose, one entry per engine model, in the order the API gave us.
    /// Filtered into <see cref="Engines"/>; kept whole so changing the selected manufacturer can recompute the engine
    /// list without re-fetching.
    /// </summary>
    private IReadOnlyList<EngineDto> _allEngines = Array.Empty<EngineDto>();

    /// <summary>
    /// Distinct manufacturers across every engine model. "All manufacturers" at the top, then the real ones sorted.
    /// The manufacturer list drives the engine list, which drives the model list, so picking a brand first narrows
    /// the engine dropdown and - because ECU models hang off engines - the model dropdown too, with no separate
    /// manufacturer table needed. OrdinalIgnoreCase so an "Audi" / "AUDI" pairing still merges.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _manufacturers = new();

    /// <summary>
    /// Manufacturer the Engine dropdown is filtered by. Set to <see cref="AllManufacturers"/> on load. Picking a
    /// brand re-builds the engine list - which then drives the model list, since ECU models hang off engines.
    /// </summary>
    [ObservableProperty] private string? _selectedManufacturer;

    /// <summary>Engines shown in the picker - <see cref="AnyEngine"/> plus every engine matching the current manufacturer.</summary>
    [ObservableProperty] private ObservableCollection<EngineDto> _engines = new();

    /// <summary>The engine picked in the Engine dropdown; <see cref="AnyEngine"/> means no engine constraint.</summary>
    [ObservableProperty] private EngineDto? _selectedEngine;

    /// <summary>
    /// Every model the library knows about, alpha. Kept separate from <see cref="EcuModels"/> so the device
    /// family / engine filters are recomputes over the same in-memory list rather than another round
    /// trip to the API; the filters themselves live in <see cref="BuildEngines"/> and <see cref="ApplyModelFilter"/>.
    /// </summary>
    private IReadOnlyList<EcuModelSummaryDto> _allModels = Array.Empty<EcuModelSummaryDto>();

    /// <summary>Models that satisfy the current family / engine filter, alpha by model number, fed to the dropdown.</summary>
    [ObservableProperty] private ObservableCollection<EcuModelSummaryDto> _ecuModels = new();

    /// <summary>The model to commit to the new BIN row. Nullable so the Confirm button can sit disabled until the user picks one.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private EcuModelSummaryDto? _selectedModel;

    /// <summary>
    /// True until the initial engine + model load finishes, so the picker fields can grey out while the dialog
    /// is still loading the library.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotLoading))]
    private bool _isLoading = true;

    /// <summary>The IsLoading-inverted helper, named so the XAML reads as a positive cue ("enabled when not loading").</summary>
    public bool NotLoading => !IsLoading;

    /// <summary>Optional free-text notes the operator wants to attach to the new BIN; read by the caller after confirm.</summary>
    [ObservableProperty] private string? _notes;

    /// <summary>
    /// True when the filter box is showing every model the library has, regardless of family. Defaults to
    /// false - the list opens scoped to the recognised prefix - and the toggle pops the constraint.
    /// </summary>
    [ObservableProperty] private bool _showAllFamilies;

    /// <summary>Last load error, surfaced as a banner so the user knows the picker is empty because the API call failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadError;

    public bool HasLoadError => LoadError is not null;

    public IdentifyUnknownEcuDialogViewModel(IEcuService ecuService, string? reportedModelNumber)
    {
        _ecuService = ecuService;
        // Writing the backing field skips OnReportedModelNumberChanged, which must not run before
        // the library loads. Null becomes "", so Length checks and the [..3] slice never see null.
        _reportedModelNumber = reportedModelNumber?.Trim() ?? "";
        // Whitespace-only input counts as missing and makes the field editable.
        IsReportedModelNumberEditable = _reportedModelNumber.Length == 0;
        // Fire-and-forget is tolerable only because LoadAsync catches every exception into
        // LoadError and clears IsLoading in finally, so the discarded task never faults
        // unobserved.
        _ = LoadAsync();
    }

    /// <summary>The catalogue id of the engine the user picked, or null when no specific engine was chosen.</summary>
    public Guid? SuggestedEngineId => EffectiveEngine?.EngineId;

    /// <summary>Catalogue id of the chosen BIN model, or null when none is selected; the Confirm command stays disabled until a model is picked.</summary>
    public Guid? SuggestedEcuModelId => SelectedModel?.EcuModelId;

    /// <summary>
    /// Engine the filter and the saved BIN row reflect, or null for "no constraint". The <see cref="AnyEngine"/>
    /// sentinel is what the picker holds when the user wants to see every engine, but downstream code (filter,
    /// save) wants a clean nullable that says "no preference", iff the user actually picked a real row.
    /// </summary>
    private EngineDto? EffectiveEngine =>
        SelectedEngine is null || ReferenceEquals(SelectedEngine, AnyEngine) ? null : SelectedEngine;

    /// <summary>Close action set by the window - invoked with true on confirm.</summary>
    public Action<bool>? CloseAction { get; set; }

    /// <summary>
    /// Pull the engine library and the full ECU-model library, distinct the engines' manufacturers into the
    /// Manufacturer dropdown, seed the Engine list with "All engines", then filter the models by the device prefix.
    /// The user can then pick a model directly or widen the filter and pick another one.
    /// </summary>
    internal async Task LoadAsync()
    {
        try
        {
            var engines = await _ecuService.GetEnginesAsync();
            _allEngines = engines;

            var models = await _ecuService.GetEcuModelsAsync();
            // Sorted once here so every later filter pass inherits the order without re-sorting.
            _allModels = models.OrderBy(m => m.ModelNumber).ToList();

            // Seed the manufacturer list with the sentinel plus the distinct real values from the library, alpha.
            // Blank manufacturer strings are skipped.
            Manufacturers.Clear();
            Manufacturers.Add(AllManufacturers);
            // Distinct with OrdinalIgnoreCase keeps the first casing it meets, so "Audi" and
            // "AUDI" show as whichever came first from the API.
            foreach (var m in _allEngines.Select(e => e.Manufacturer)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
            {
                Manufacturers.Add(m);
            }

            // "All manufacturers" by default so the operator gets the full engine list; narrowing by brand is a
            // filtering aid they opt into when the full list is unwieldy.
            SelectedManufacturer = AllManufacturers;

            // This also sets SelectedEngine to AnyEngine on first load, and that change runs a
            // model filter before the family check below.
            BuildEngines();
            // If that recognised prefix matches nothing at all, the calibration's model family may be entirely
            // absent from the library, so start wide open rather than showing an empty list.
            if (!_allModels.Any(MatchesFamily))
                ShowAllFamilies = true;
            ApplyModelFilter();
        }
        catch (Exception ex)
        {
            // Don't let this swallow the failure - the picker silently appearing empty otherwise.
            LoadError = $"Could not load engines / models: {ex.Message}";
        }
        finally
        {
            // Clears on failure too, so the pickers re-enable alongside the error banner.
            IsLoading = false;
        }
    }

    partial void OnReportedModelNumberChanged(string value)
    {
        // Before the load finishes, or after it fails, there is nothing to filter. LoadAsync does
        // its own family check once the models arrive.
        if (_allModels.Count == 0)
            return;

        // While the field is empty, FamilyPrefix is "" and StartsWith("") matches every model.
        // Once the typed prefix matches nothing, the scope widens. ShowAllFamilies is false here,
        // so setting it really changes it and its handler refilters.
        if (!ShowAllFamilies && !_allModels.Any(MatchesFamily))
        {
            ShowAllFamilies = true;
            return;
        }

        ApplyModelFilter();
    }

    partial void OnSelectedManufacturerChanged(string? value)
    {
        // With no engines loaded there is nothing to rebuild, and the picker keeps whatever it
        // had.
        if (_allEngines.Count == 0)
            return;

        // BuildEngines may reset SelectedEngine to AnyEngine. The model filter runs afterwards so
        // it sees the final engine.
        BuildEngines();
        ApplyModelFilter();
    }

    partial void OnSelectedEngineChanged(EngineDto? value)
    {
        var engine = EffectiveEngine;
        // A real engine that serves none of the family's models would give an empty list under the
        // family scope, so the scope is widened instead. The ShowAllFamilies handler then does the
        // refilter.
        if (engine is not null && !ShowAllFamilies && !ServesFamily(engine))
        {
            ShowAllFamilies = true;
            return;
        }

        ApplyModelFilter();
    }

    /// <summary>
    /// Handlers return right after setting another observable property because that property's own
    /// change handler calls ApplyModelFilter. Here, turning the family scope back on while an
    /// off-family engine is picked would leave an empty list, so the engine resets to AnyEngine.
    /// </summary>
    partial void OnShowAllFamiliesChanged(bool value)
    {
        if (!value)
        {
            var engine = EffectiveEngine;
            if (engine is not null && !ServesFamily(engine))
            {
                // AnyEngine makes EffectiveEngine null, so OnSelectedEngineChanged refilters
                // without widening again and the two handlers cannot loop.
                SelectedEngine = AnyEngine;
                return;
            }
        }

        ApplyModelFilter();
    }

    /// <summary>
    /// Rebuild the engine picker from the manufacturer filter. The chain (engine -> model) means a brand
    /// pick here narrows the model dropdown too, through the engine filter in <see cref="ApplyModelFilter"/>.
    /// </summary>
    private void BuildEngines()
    {
        // A blank manufacturer is treated like the sentinel and shows every engine.
        IEnumerable<EngineDto> pool = string.IsNullOrWhiteSpace(SelectedManufacturer)
            || SelectedManufacturer == AllManufacturers
            ? _allEngines
            : _allEngines.Where(e => string.Equals(e.Manufacturer, SelectedManufacturer, StringComparison.OrdinalIgnoreCase));

        Engines.Clear();
        // The sentinel always sits first, ahead of the name-sorted real engines.
        Engines.Add(AnyEngine);
        foreach (var e in pool.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            Engines.Add(e);

        // If the previously-selected engine isn't in the rebuilt list, fall back to AnyEngine so the user
        // doesn't end up holding a stale reference to an engine that's now hidden by the manufacturer filter.
        if (SelectedEngine is not null && !Engines.Contains(SelectedEngine))
            SelectedEngine = AnyEngine;
        else
            SelectedEngine ??= AnyEngine;
    }

    /// <summary>True when this catalogue engine serves this device's ECU model family (the ECU model number's first three characters).</summary>
    private bool ServesFamily(EngineDto e) =>
        _allModels.Any(m => MatchesFamily(m) && string.Equals(m.EngineName, e.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when this catalogue model belongs to the device family we recognised from the calibration.</summary>
    private bool MatchesFamily(EcuModelSummaryDto m) =>
        m.BinEcuModelNumber.StartsWith(FamilyPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when this catalogue model belongs to the chosen engine, or when no engine is chosen (which
    /// means "any engine").
    /// </summary>
    private bool MatchesEngine(EcuModelSummaryDto m)
    {
        // EffectiveEngine maps the AnyEngine sentinel to null, so the sentinel matches every
        // model.
        var engine = EffectiveEngine;
        return engine is null || string.Equals(m.EngineName, engine.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuild the model dropdown from the active family + engine filters. When the operator hasn't asked to
    /// see every family, the family constraint applies; engine is independent.
    /// </summary>
    private void ApplyModelFilter()
    {
        // Filtering keeps _allModels' order, so the dropdown stays sorted by ModelNumber.
        var filtered = _allModels
            .Where(m => (ShowAllFamilies || MatchesFamily(m)) && MatchesEngine(m))
            .ToList();

        // The previous selection is kept only if the rebuilt list still contains it (Contains uses
        // the DTO's Equals). Otherwise Confirm disables until a new pick.
        var previous = SelectedModel;
        EcuModels.Clear();
        foreach (var m in filtered)
            EcuModels.Add(m);
        // Drop the selection if the new filter removed it - same reset the engine filter does above.
        SelectedModel = previous is not null && filtered.Contains(previous) ? previous : null;
    }

    private bool CanConfirm()
    {
        // A model has to be selected; the part number also has to be there - either the one supplied when the
        // dialog opened or whatever the operator typed in.
        if (SelectedModel is null)
            return false;

        // Example: "--" typed into the editable box normalises to "" and keeps Confirm disabled. A
        // supplied number only has to be non-whitespace.
        return IsReportedModelNumberEditable
            ? NormalisePartNumber(ReportedModelNumber).Length > 0
            : !string.IsNullOrWhiteSpace(ReportedModelNumber);
    }

    /// <summary>
    /// The part number to record against the model - trimmed when the dialog was handed one, else
    /// the normalised form of what was typed (so a space or dash in the gap doesn't get a save invalidated over a
    /// matter of formatting). The Confirm button is already gated on one of those being non-empty.
    /// </summary>
    public string SubmittedPartNumber => IsReportedModelNumberEditable
        ? NormalisePartNumber(ReportedModelNumber)
        : ReportedModelNumber.Trim();

    /// <summary>
    /// CanConfirm is re-evaluated whenever ReportedModelNumber or SelectedModel changes, via their
    /// NotifyCanExecuteChangedFor attributes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Notes are normalised before closing so the caller reads null rather than blank text.
        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
        // When no window has set CloseAction, confirming does nothing visible.
        CloseAction?.Invoke(true);
        // The caller reads the pickers + notes off this ViewModel after the dialog closes.
    }
}
