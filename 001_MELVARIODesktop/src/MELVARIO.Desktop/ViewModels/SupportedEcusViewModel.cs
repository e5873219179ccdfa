/*
 * Loads engine and ECU model reference lists from the ECU service, builds four dropdown option
 * lists from them, and fills an observable grid with the supported ECU tune rows that match the
 * current filter selections. RefreshAsync loads the lists, sets the default selections while
 * auto-fetch is suppressed, then runs a single FetchAsync. After that, each filter-change handler
 * rebuilds the dependent option lists and resets the narrower selections before fetching. The
 * _suppressFetch flag and the _latestFetch counter are shared by all of these paths. Reset returns
 * the view model to its unloaded state so that LoadAsync will reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.ReferenceData;
using System.Collections.ObjectModel;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// ViewModel for the Supported ECUs catalogue view. Dropdowns are loaded
/// once until the view model is reset; the filters hit the tune rows API.
/// Changing a dropdown auto-fetches with sensible cascade resets so users
/// never have to press a Filter button.
/// </summary>
public partial class SupportedEcusViewModel : ObservableObject
{
    private readonly IEcuService _ecuService;
    private readonly ILogger<SupportedEcusViewModel> _log;

    /// <summary>
    /// These sentinel entries are always first in their dropdowns. The IsXFiltered properties treat
    /// a sentinel, null or an empty string as no filter.
    /// </summary>
    internal const string AllEngines       = "All Engines";
    internal const string AllModels        = "All Models";
    internal const string AllManufacturers = "All Manufacturers";
    internal const string AllHarnesses     = "All Harnesses";
    /// <summary>
    /// Refresh selects this only if a case-insensitive match exists among the loaded manufacturers;
    /// otherwise it falls back to All Manufacturers.
    /// </summary>
    internal const string DefaultManufacturer = "Yamaha";

    /// <summary>
    /// The raw reference data is kept so option lists can be rebuilt on filter changes, and so
    /// FetchAsync can map a model number to its id without calling the service again.
    /// </summary>
    private IReadOnlyList<EngineDto>            _engines = [];
    private IReadOnlyList<EcuModelSummaryDto>   _models  = [];

    // Suppresses the auto-FetchAsync chain while programmatic setters cascade.
    private bool _suppressFetch;
    // Counts row fetches; see FetchAsync.
    private int _latestFetch;

    /// <summary>
    /// The Build methods clear and refill these collections in place rather than replacing them.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _manufacturerOptions = [];
    [ObservableProperty] private ObservableCollection<string> _engineOptions = [];
    [ObservableProperty] private ObservableCollection<string> _modelOptions = [];
    [ObservableProperty] private ObservableCollection<string> _harnessOptions = [];

    /// <summary>
    /// Assigning any of these runs the matching generated OnFilterXChanged handler near the end of
    /// the class.
    /// </summary>
    [ObservableProperty] private string? _filterManufacturer;
    [ObservableProperty] private string? _filterEngine;
    [ObservableProperty] private string? _filterModel;
    [ObservableProperty] private string? _filterHarness;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorText;

    public bool HasError => ErrorText is not null;

    [ObservableProperty] private ObservableCollection<SupportedEcuRowDto> _filteredRows = [];
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// For example, 0 rows gives empty text, 1 gives "1 tune listed" and 12 gives "12 tunes
    /// listed". FilteredRows is changed in place, so this property raises no change by itself;
    /// every path that changes rows must call NotifyResultCountChanged.
    /// </summary>
    public string ResultCountText => FilteredRows.Count switch
    {
        0 => string.Empty,
        1 => "1 tune listed",
        _ => $"{FilteredRows.Count} tunes listed"
    };

    private void NotifyResultCountChanged() =>
        OnPropertyChanged(nameof(ResultCountText));

    /// <summary>
    /// This is set only after both reference lists load, so a failed load leaves it false and the
    /// next LoadAsync tries again.
    /// </summary>
    public bool IsLoaded { get; private set; }

    public SupportedEcusViewModel(IEcuService ecuService, ILogger<SupportedEcusViewModel> log)
    {
        _ecuService = ecuService;
        _log = log;
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        if (IsLoaded) return;
        await RefreshAsync(ct);
    }

    public void Reset()
    {
        // The filters are nulled while suppression is on, so the handlers return at once and no
        // fetch starts. Null filters later make FetchAsync keep the grid empty.
        IsLoaded = false;
        _engines = [];
        _models = [];
        // Clear all auto-fetch triggers — we're wiping state, not letting
        // the user cascade.
        _suppressFetch = true;
        ManufacturerOptions.Clear();
        EngineOptions.Clear();
        ModelOptions.Clear();
        HarnessOptions.Clear();
        FilterManufacturer = null;
        FilterEngine = null;
        FilterModel = null;
        FilterHarness = null;
        _suppressFetch = false;
        FilteredRows.Clear();
        NotifyResultCountChanged();
        ErrorText = null;
    }

    /// <summary>
    /// The generated command always reloads, ignoring IsLoaded, and replaces the user's current
    /// selections with the defaults.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        ErrorText = null;
        try
        {
            _engines = await _ecuService.GetEnginesAsync(ct);
            _models = await _ecuService.GetEcuModelsAsync(ct);

            // Build lists while suppressing the FilterX setter auto-fetch,
            // then set defaults + fire one explicit fetch at the end.
            _suppressFetch = true;
            BuildManufacturerOptions();
            // The order matters: the engine options depend on the selected manufacturer, and the
            // model options depend on both manufacturer and engine, so each selection is set
            // before the next list is built.
            FilterManufacturer = ManufacturerOptions
                .FirstOrDefault(m => string.Equals(m, DefaultManufacturer, StringComparison.OrdinalIgnoreCase))
                ?? AllManufacturers;
            BuildEngineOptions();
            FilterEngine = AllEngines;
            BuildModelOptions();
            FilterModel = AllModels;
            BuildHarnessOptions();
            FilterHarness = AllHarnesses;
            _suppressFetch = false;

            // IsLoaded is set before the fetch, and FetchAsync catches its own errors, so a failed
            // row fetch shows its own message and does not undo the load. The catch below
            // therefore handles reference-list failures.
            IsLoaded = true;
            // First-load auto-search so rows are visible without the user
            // having to reach for a button.
            await FetchAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Supported ECUs dropdowns load failed");
            ErrorText = "Failed to load catalogue: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    internal async Task FetchAsync()
    {
        // If FilterModel matches no loaded model, modelId stays null and the model filter silently
        // drops out of the query.
        string? engineName = IsEngineFiltered ? FilterEngine : null;
        string? harnessName = IsHarnessFiltered ? FilterHarness : null;
        // Send the brand explicitly whenever one is selected.
        string? manufacturerParam = IsManufacturerFiltered ? FilterManufacturer : null;
        Guid? modelId = IsModelFiltered
            ? _models.FirstOrDefault(m => string.Equals(m.ModelNumber, FilterModel, StringComparison.OrdinalIgnoreCase))?.EcuModelId
            : null;

        // "All Manufacturers" with no other filter lists every brand,
        // excluding US-only tunes.
        var allManufacturers = AllManufacturers.Equals(FilterManufacturer, StringComparison.Ordinal)
            && engineName is null && modelId is null && harnessName is null;

        // Nothing selected at all: keep the grid empty.
        if (!allManufacturers
            && engineName is null && modelId is null && harnessName is null && manufacturerParam is null)
        {
            // For example, after Reset every filter is null, so this branch empties the grid
            // without calling the service.
            FilteredRows.Clear();
            NotifyResultCountChanged();
            return;
        }

        // Only the latest fetch, for the filters as they stand now, fills the grid and clears the loading flag.
        var fetch = ++_latestFetch;
        // Each fetch takes a new number. If fetch 3 is still in flight when fetch 4 starts, fetch
        // 3 fails the checks below when it returns: its rows are discarded, its error is not
        // shown, and it leaves IsLoading to fetch 4.
        IsLoading = true;
        ErrorText = null;
        try
        {
            var rows = await _ecuService.GetSupportedEcusAsync(
                engineName, modelId, harnessName, manufacturerParam, includeAll: allManufacturers);
            if (fetch != _latestFetch) return;
            FilteredRows.Clear();
            foreach (var row in rows) FilteredRows.Add(row);
            NotifyResultCountChanged();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Supported ECUs rows fetch failed");
            if (fetch == _latestFetch) ErrorText = "Failed to fetch tunes: " + ex.Message;
        }
        finally
        {
            if (fetch == _latestFetch) IsLoading = false;
        }
    }

    /// <summary>
    /// Manufacturers come from the engine list with blanks dropped. Case-insensitive Distinct keeps
    /// the first spelling seen, so "ACME" and "Acme" appear once.
    /// </summary>
    private void BuildManufacturerOptions()
    {
        ManufacturerOptions.Clear();
        ManufacturerOptions.Add(AllManufacturers);
        foreach (var m in _engines
            .Select(e => e.Manufacturer)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
        {
            ManufacturerOptions.Add(m!);
        }
    }

    private void BuildEngineOptions()
    {
        // With a manufacturer selected, only that manufacturer's engines are offered; otherwise
        // every engine is offered.
        var candidates = IsManufacturerFiltered
            ? _engines.Where(e => string.Equals(e.Manufacturer, FilterManufacturer, StringComparison.OrdinalIgnoreCase))
            : _engines;

        EngineOptions.Clear();
        EngineOptions.Add(AllEngines);
        foreach (var e in candidates.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            EngineOptions.Add(e);
    }

    private void BuildModelOptions()
    {
        // This builds a set of the selected manufacturer's engine names, or null when no
        // manufacturer is selected, so the model filter below can skip the manufacturer check
        // entirely.
        var engineNames = IsManufacturerFiltered
            ? _engines.Where(e => string.Equals(e.Manufacturer, FilterManufacturer, StringComparison.OrdinalIgnoreCase))
                      .Select(e => e.Name)
                      .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // Models with a null engine name are excluded once a manufacturer is selected, but they
        // remain when neither manufacturer nor engine is filtered.
        var candidates = _models
            .Where(m => (!IsEngineFiltered || string.Equals(m.EngineName, FilterEngine, StringComparison.OrdinalIgnoreCase))
                     && (engineNames is null || (m.EngineName is not null && engineNames.Contains(m.EngineName))));

        ModelOptions.Clear();
        ModelOptions.Add(AllModels);
        foreach (var m in candidates.Select(x => x.ModelNumber).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            ModelOptions.Add(m);
    }

    private void BuildHarnessOptions()
    {
        // Harness options come from all models regardless of the other filters, so no change
        // handler rebuilds them.
        HarnessOptions.Clear();
        HarnessOptions.Add(AllHarnesses);
        foreach (var h in _models.Select(m => m.HarnessName).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h => h, StringComparer.OrdinalIgnoreCase))
            HarnessOptions.Add(h!);
    }

    /// <summary>
    /// The sentinel comparison is ordinal and case-sensitive, unlike the option building, which
    /// ignores case.
    /// </summary>
    private bool IsManufacturerFiltered => !string.IsNullOrEmpty(FilterManufacturer) && FilterManufacturer != AllManufacturers;
    private bool IsEngineFiltered       => !string.IsNullOrEmpty(FilterEngine)       && FilterEngine       != AllEngines;
    private bool IsModelFiltered        => !string.IsNullOrEmpty(FilterModel)        && FilterModel        != AllModels;
    private bool IsHarnessFiltered      => !string.IsNullOrEmpty(FilterHarness)      && FilterHarness      != AllHarnesses;

    // -------------------------------------------------------------------
    // Auto-apply on dropdown change. Each setter fires OnXChanged after
    // the backing field has been updated, gating on _suppressFetch so
    // programmatic cascades don't fire several fetches.
    // -------------------------------------------------------------------
    partial void OnFilterManufacturerChanged(string? value)
    {
        // When a user change arrives, the engine and model lists are rebuilt for the new
        // manufacturer and both are reset to All while suppressed, so their own handlers return
        // early and only one fetch is sent.
        if (_suppressFetch) return;
        _suppressFetch = true;
        BuildEngineOptions();
        FilterEngine = AllEngines;
        BuildModelOptions();
        FilterModel = AllModels;
        _suppressFetch = false;
        // The task is discarded because FetchAsync catches its exceptions and reports them through
        // ErrorText.
        _ = FetchAsync();
    }

    partial void OnFilterEngineChanged(string? value)
    {
        if (_suppressFetch) return;
        _suppressFetch = true;
        // Only the model list depends on the engine, so the harness selection is kept.
        BuildModelOptions();
        FilterModel = AllModels;
        _suppressFetch = false;
        _ = FetchAsync();
    }

    partial void OnFilterModelChanged(string? value)
    {
        if (_suppressFetch) return;
        // Model and harness feed no other option list, so these handlers only re-query.
        _ = FetchAsync();
    }

    partial void OnFilterHarnessChanged(string? value)
    {
        if (_suppressFetch) return;
        _ = FetchAsync();
    }
}
