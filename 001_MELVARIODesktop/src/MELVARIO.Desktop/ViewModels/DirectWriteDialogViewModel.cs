using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Dtos.ReferenceData;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace MELVARIO.Desktop.ViewModels;

public partial class DirectWriteDialogViewModel : ObservableObject
{
    private readonly IEcuService _ecuService;
    /// <summary>
    /// Only exposed through ConnectedDeviceId, so the caller can read back which programmer the
    /// dialog was opened for.
    /// </summary>
    private readonly Guid? _programmerDeviceId;
    /// <summary>
    /// When set, the model picker is hidden and this model is selected once the model list arrives.
    /// </summary>
    private readonly Guid? _providedModelId;
    // Counts bin loads; only the latest one fills the list and clears the loading flag.
    private int _latestBinLoad;

    [ObservableProperty]
    private string _ecuInfo = "";

    [ObservableProperty]
    private bool _showModelPicker;

    [ObservableProperty]
    private ObservableCollection<EcuModelSummaryDto> _ecuModels = new();

    /// <summary>
    /// Setting this runs OnSelectedEcuModelChanged, which drops the current bin choice and starts
    /// loading the new model's bins.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EcuModelId))]
    [NotifyPropertyChangedFor(nameof(SelectedModelBinSize))]
    [NotifyPropertyChangedFor(nameof(CanBrowseLocal))]
    private EcuModelSummaryDto? _selectedEcuModel;

    [ObservableProperty]
    private ObservableCollection<TunePickerItemDto> _availableBins = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private TunePickerItemDto? _selectedBin;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// Set only when a file is chosen in BrowseLocal; otherwise it stays null and the chosen server
    /// bin is read through SelectedBinFileId.
    /// </summary>
    public string? LocalBinPath { get; private set; }

    public Guid? EcuModelId => SelectedEcuModel?.EcuModelId;
    public int? SelectedModelBinSize => SelectedEcuModel?.BinSizeBytes;
    public Guid? SelectedBinFileId => SelectedBin?.BinFileId;
    public Guid? ConnectedDeviceId => _programmerDeviceId;

    public bool CanConfirm => SelectedBin != null;
    public bool CanBrowseLocal => SelectedEcuModel != null;
    public bool HasError => Error != null;
    public Action<bool>? CloseAction { get; set; }

    public DirectWriteDialogViewModel(
        IEcuService ecuService,
        Guid? programmerDeviceId,
        Guid? ecuModelId,
        string? modelNumber)
    {
        _ecuService = ecuService;
        _programmerDeviceId = programmerDeviceId;
        _providedModelId = ecuModelId;
        // The picker appears only when the caller did not name a model.
        ShowModelPicker = ecuModelId == null;
        EcuInfo = modelNumber ?? "Select an ECU model";
        // Not awaited, because a constructor cannot await; LoadModelsAsync catches its own
        // exceptions and reports them through Error.
        _ = LoadModelsAsync();
    }

    private async Task LoadModelsAsync()
    {
        IsLoading = true;
        Error = null;
        try
        {
            var models = await _ecuService.GetEcuModelsAsync();
            EcuModels.Clear();
            foreach (var m in models.OrderBy(m => m.ModelNumber))
                EcuModels.Add(m);

            // If the provided id is not in the list, FirstOrDefault gives null, so no bin load
            // starts and the finally block clears IsLoading.
            if (_providedModelId != null)
                SelectedEcuModel = EcuModels.FirstOrDefault(m => m.EcuModelId == _providedModelId);

            if (EcuModels.Count == 0)
                Error = "No ECU models are available.";
        }
        catch (Exception ex)
        {
            Error = $"Failed to load ECU models: {ex.Message}";
        }
        finally
        {
            // A provided model's bin load, started above, clears the flag when it ends.
            if (SelectedEcuModel is null) IsLoading = false;
        }
    }

    private async Task LoadBinsAsync(Guid ecuModelId)
    {
        // Example: model A is picked (load 1), then model B (load 2); when A's bins arrive, 1
        // differs from 2, so they are dropped and B's load keeps IsLoading set.
        var load = ++_latestBinLoad;
        IsLoading = true;
        Error = null;
        try
        {
            var bins = await _ecuService.GetTunesForModelAsync(ecuModelId);
            // Another model was chosen meanwhile: these bins are not its bins.
            if (load != _latestBinLoad) return;
            AvailableBins.Clear();
            foreach (var bin in bins)
                AvailableBins.Add(bin);

            // An empty result still leaves the list cleared, so CanConfirm stays false until a bin
            // exists and is picked.
            if (AvailableBins.Count == 0)
                Error = "No active bin files found for this ECU model.";
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is ignored, so it cannot overwrite the error state
            // of the current model.
            if (load == _latestBinLoad) Error = $"Failed to load bins: {ex.Message}";
        }
        finally
        {
            if (load == _latestBinLoad) IsLoading = false;
        }
    }

    partial void OnSelectedEcuModelChanged(EcuModelSummaryDto? value)
    {
        // Clearing first keeps a bin from the previous model from being confirmed while the new
        // list loads.
        SelectedBin = null;
        AvailableBins.Clear();
        if (value != null)
        {
            EcuInfo = value.ModelNumber;
            _ = LoadBinsAsync(value.EcuModelId);
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedBin == null) return;
        // True tells the owner to proceed; it reads SelectedBinFileId, with LocalBinPath still
        // null.
        CloseAction?.Invoke(true);
    }

    [RelayCommand]
    private void BrowseLocal()
    {
        // The command has no CanExecute, so this check enforces the same rule as CanBrowseLocal.
        if (SelectedEcuModel == null) return;

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select a bin file to write to the ECU",
            Filter = "ECU bin files (*.bin)|*.bin|All files (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool; a cancel leaves LocalBinPath unchanged and the
        // dialog open.
        if (dlg.ShowDialog() == true)
        {
            LocalBinPath = dlg.FileName;
            CloseAction?.Invoke(true);
        }
    }
}
