namespace MELVARIO.Shared.Ecu;

/// <summary>The status a programmer shows in the device list.</summary>
public static class DeviceFirmwareState
{
    /// <summary>"Inactive" for a disabled programmer, "Update required" when its firmware must change, else "Active".</summary>
    public static string StatusLabel(bool isActive, bool? firmwareUpdateRequired) =>
        !isActive ? "Inactive"
        : firmwareUpdateRequired == true ? "Update required"
        : "Active";
}
