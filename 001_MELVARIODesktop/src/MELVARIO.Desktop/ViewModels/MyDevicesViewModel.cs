/*
 * Backs a view listing the user's registered devices. RefreshAsync reconciles with the device
 * service, fetches the device list and rebuilds the rows, flagging the one whose id matches the
 * currently connected programmer. LoadAsync runs it only until a load has succeeded, and Reset
 * clears that flag and the rows so the next LoadAsync fetches again. Events from the device and
 * flash-state services are routed through the UI dispatcher to update connection flags and command
 * availability. OperationsLocked disables both commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Time;

namespace MELVARIO.Desktop.ViewModels;

public partial class MyDevicesViewModel : ObservableObject
{
    private readonly IDeviceService _deviceSvc;
    private readonly IFirmwareUpdateFlow _firmwareFlow;
    private readonly IEcuFlashStateService _flashState;
    private readonly ILogger<MyDevicesViewModel> _log;

    [ObservableProperty] private ObservableCollection<DeviceListRow> _devices = new();
    [ObservableProperty] private DeviceListRow? _selectedDevice;
    [ObservableProperty] private bool _operationsLocked;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorText;

    public bool HasError => ErrorText is not null;

    public string DeviceCountText => Devices.Count switch
    {
        0 => string.Empty,
        1 => "1 device registered",
        var n => $"{n} devices registered",
    };

    private void NotifyDeviceCountChanged() => OnPropertyChanged(nameof(DeviceCountText));

    public bool IsLoaded { get; private set; }

    private readonly IUiDispatcher _ui;

    public MyDevicesViewModel(
        IDeviceService deviceSvc,
        IFirmwareUpdateFlow firmwareFlow,
        IEcuFlashStateService flashState,
        ILogger<MyDevicesViewModel> log,
        IUiDispatcher? ui = null)
    {
        _deviceSvc = deviceSvc;
        _firmwareFlow = firmwareFlow;
        _flashState = flashState;
        _log = log;
        _ui = ui ?? new WpfUiDispatcher();

        // Row flags and command state are bound to the view, so event-driven updates go through
        // the dispatcher rather than running on the raising thread.
        _deviceSvc.StateChanged += (_, _) => _ui.Invoke(RefreshConnectedFlag);
        _flashState.StateChanged += (_, _) =>
        {
            // The check command is re-queried only once a flash ends; while one is active,
            // CanCheckFirmwareUpdate returns false anyway.
            if (!_flashState.IsActive)
                _ui.Invoke(() =>
                    CheckFirmwareUpdateCommand.NotifyCanExecuteChanged());
        };
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // IsLoaded is set only after a successful refresh, so a failed load is retried on the next
        // call.
        if (IsLoaded)
            return;

        await RefreshAsync(ct);
    }

    public void Reset()
    {
        IsLoaded = false;
        Devices.Clear();
        SelectedDevice = null;
        ErrorText = null;
        NotifyDeviceCountChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        ErrorText = null;

        try
        {
            await _deviceSvc.ReconcileNowAsync(ct);

            var payload = await _deviceSvc.GetMyDevicesAsync(ct);

            // Rows are cleared only after the fetch succeeds, so a failure leaves the previous
            // list on screen alongside the error.
            Devices.Clear();

            var connectedId = _deviceSvc.ProgrammerDeviceId;

            foreach (var d in payload)
            {
                Devices.Add(new DeviceListRow
                {
                    ProgrammerDeviceId = d.ProgrammerDeviceId,
                    CpuSerial = d.CpuSerial,
                    FirmwareVersion = FirmwareVersionFormat.Display(d.FirmwareVersion),
                    IsActive = d.IsActive,
                    FirmwareCurrent = d.FirmwareCurrent,
                    FirmwareUpdateRequired = d.FirmwareUpdateRequired,
                    RegisteredAt = d.RegisteredAt.ToAus("dd MMM yyyy HH:mm", "—"),
                    LastSeenAt = d.LastSeenAt.ToAus("dd MMM yyyy HH:mm", "Never"),
                    IsConnected = connectedId.HasValue && d.ProgrammerDeviceId == connectedId.Value,
                });
            }

            // DeviceCountText is computed, so it must be notified explicitly after rebuilding; for
            // example, three rows give "3 devices registered" and zero rows give an empty string.
            NotifyDeviceCountChanged();
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "My Devices load failed");
            // Failures are shown through ErrorText and HasError instead of propagating to the
            // command.
            ErrorText = "Failed to load devices: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckFirmwareUpdate))]
    private async Task CheckFirmwareUpdateAsync()
    {
        await _firmwareFlow.CheckAndOfferAsync();
        // The list is refreshed afterwards so the firmware columns reflect the check's outcome.
        await RefreshAsync();
    }

    private bool CanCheckFirmwareUpdate() =>
        _deviceSvc.CanFlashFirmware && !_flashState.IsActive && !OperationsLocked;

    private bool CanRefresh() => !OperationsLocked;

    /// <summary>
    /// Both commands' CanExecute read OperationsLocked, so the UI is told to re-query them whenever
    /// it changes.
    /// </summary>
    partial void OnOperationsLockedChanged(bool value)
    {
        RefreshCommand.NotifyCanExecuteChanged();
        CheckFirmwareUpdateCommand.NotifyCanExecuteChanged();
    }

    private void RefreshConnectedFlag()
    {
        var connectedId = _deviceSvc.ProgrammerDeviceId;
        foreach (var row in Devices)
            row.IsConnected = connectedId.HasValue && row.ProgrammerDeviceId == connectedId.Value;

        // CanCheckFirmwareUpdate reads device-service state, so the command is re-queried after
        // each connection change.
        CheckFirmwareUpdateCommand.NotifyCanExecuteChanged();
    }
}
