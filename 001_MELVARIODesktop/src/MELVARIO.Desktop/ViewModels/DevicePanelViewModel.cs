/*
 * Turns an IDeviceService snapshot into display strings and flags. Nothing here subscribes to the
 * service, so UpdateFromDevice must be called again whenever device state changes. The transfer
 * command is enabled only while the programmer is owned by another account and no transfer has
 * been requested. It runs a handler that the owner of this view model sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// View model for the programmer panel: readiness and its reason, CPU serial, firmware (with the
/// latest firmware-check verdict) and live supply voltage, plus a transfer request for a
/// programmer registered to another account.
/// </summary>
public partial class DevicePanelViewModel : ObservableObject
{
    [ObservableProperty]
    private string _readinessText = "No programmer";

    [ObservableProperty]
    private string? _reasonText;

    [ObservableProperty]
    private string _cpuSerial = "—";

    [ObservableProperty]
    private string _firmwareVersion = "—";

    /// <summary>The firmware check's verdict, shown beside the version; null when none.</summary>
    [ObservableProperty]
    private string? _firmwareCheckLabel;

    [ObservableProperty]
    private string _voltageText = "—";

    [ObservableProperty]
    private bool _isReady;

    /// <summary>
    /// Changing this flag raises CanExecuteChanged on the transfer command, so its button
    /// refreshes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestTransferCommand))]
    private bool _canRequestTransfer;

    /// <summary>Runs the device transfer request.</summary>
    public Func<Task>? RequestTransferHandler { get; set; }

    /// <summary>
    /// With no handler set, the command completes without doing anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRequestTransfer))]
    private Task RequestTransferAsync() => RequestTransferHandler?.Invoke() ?? Task.CompletedTask;

    /// <summary>Refreshes the panel from the device service's current evaluation.</summary>
    public void UpdateFromDevice(IDeviceService device)
    {
        IsReady = device.CurrentReadiness == DeviceReadiness.Ready;
        // Any readiness not listed here shows "No programmer".
        ReadinessText = device.CurrentReadiness switch
        {
            DeviceReadiness.Ready => "Ready",
            DeviceReadiness.Attention => "Needs attention",
            DeviceReadiness.Disabled => "Disabled",
            _ => "No programmer",
        };
        // A refusal message wins, then a detection note, and only then the reason mapping. None
        // yields null, which hides the reason. Any unlisted reason gives the "unavailable" text.
        ReasonText = device.RefusalMessage ?? device.DetectionNote ?? device.CurrentUnreadyReason switch
        {
            DeviceUnreadyReason.None => null,
            DeviceUnreadyReason.NoDevice => "Connect the programmer.",
            DeviceUnreadyReason.ForeignOwned => device.DeviceTransferRequested
                ? "Registered to another account; a transfer has been requested."
                : "Registered to another account.",
            DeviceUnreadyReason.FirmwareUpdateRequired => "A firmware update is required.",
            DeviceUnreadyReason.VoltageOutOfRange => "The supply voltage is out of range.",
            DeviceUnreadyReason.VoltageUnknown => "Waiting for a supply voltage reading.",
            DeviceUnreadyReason.Disabled => "Disabled by Talbetro.",
            DeviceUnreadyReason.NotGenuineProgrammer => "Not a genuine MELVARIO programmer.",
            _ => "The device service is unavailable.",
        };
        // A null, empty or whitespace serial shows as a dash.
        CpuSerial = string.IsNullOrWhiteSpace(device.ConnectedCpuSerial) ? "—" : device.ConnectedCpuSerial;
        FirmwareVersion = MELVARIO.Shared.Ecu.FirmwareVersionFormat.Display(device.FirmwareVersion);
        // The reading is shown to one decimal place, so 12.34 becomes "12.3 V", with " (low)"
        // appended when VoltageLow is set. With no reading, a dash is shown.
        VoltageText = device.LiveVoltage is { } volts ? $"{volts:0.0} V" + (device.VoltageLow ? " (low)" : "") : "—";
        // Once a transfer has been requested, this turns false and the command disables itself.
        CanRequestTransfer = device.IsForeignOwned && !device.DeviceTransferRequested;
    }
}
