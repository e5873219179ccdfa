/*
 * A display row for one registered device; values are fixed at creation, and only the connection
 * flag raises change notifications, so it can be updated in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.ViewModels;

public partial class DeviceListRow : ObservableObject
{
    [ObservableProperty]
    private bool _isConnected;

    public Guid ProgrammerDeviceId { get; init; }
    public string CpuSerial { get; init; } = "";
    public string FirmwareVersion { get; init; } = "—";
    public bool IsActive { get; init; }

    public bool? FirmwareCurrent { get; init; }

    public bool? FirmwareUpdateRequired { get; init; }

    public string StatusLabel =>
        DeviceFirmwareState.StatusLabel(IsActive, FirmwareUpdateRequired);

    /// <summary>
    /// A null FirmwareCurrent shows the bare version; false picks "Outdated" when an update is
    /// required, otherwise "Update available".
    /// </summary>
    public string FirmwareLabel =>
        FirmwareCurrent == true ? $"{FirmwareVersion} — Current"
        : FirmwareCurrent == false ? (FirmwareUpdateRequired == true
            ? $"{FirmwareVersion} — Outdated"
            : $"{FirmwareVersion} — Update available")
        : FirmwareVersion;

    public string RegisteredAt { get; init; } = "—";
    public string LastSeenAt { get; init; } = "—";
}
