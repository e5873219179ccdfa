/*
 * Five possible results when checking the programmer's firmware version.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum FirmwareStatus
{
    UpToDate,
    UpdateAvailable,
    MandatoryUpdateRequired,
    ProgrammerNotConnected,
    CheckFailed,
}
