/*
 * Runs the user-facing "check for updates" action: it asks the firmware check service for the
 * programmer's status and, when an update or rollback is published with a firmware id, asks the
 * operator whether to install it. If they agree, it flashes the firmware behind a progress UI,
 * checks the version again and reports the outcome. Other outcomes only produce an informational
 * prompt. The flash-state service is held open for the whole sequence.
 */
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

public sealed class FirmwareUpdateFlow : IFirmwareUpdateFlow
{
    private readonly IFirmwareCheckService _firmwareCheck;
    private readonly IEcuFlashStateService _flashState;
    private readonly IUserPrompt _prompt;
    private readonly IFirmwareUpdateUi _ui;
    private readonly IDeviceService? _devices;

    private const string Title = "Check for Updates";

    public FirmwareUpdateFlow(
        IFirmwareCheckService firmwareCheck,
        IEcuFlashStateService flashState,
        IUserPrompt prompt,
        IFirmwareUpdateUi ui,
        IDeviceService? devices = null)
    {
        _firmwareCheck = firmwareCheck;
        _flashState = flashState;
        _prompt = prompt;
        _ui = ui;
        _devices = devices;
    }

    public async Task<FirmwareCheckResult?> CheckAndOfferAsync()
    {
        // Begin and End bracket the check, the prompt and any flash, so the flash state stays
        // active until the operator has seen the final message.
        _flashState.Begin();
        try
        {
            return await RunCheckAndOfferAsync();
        }
        finally
        {
            // This runs in finally, so a throwing check or flash still ends the flash state.
            _flashState.End();
        }
    }

    private async Task<FirmwareCheckResult?> RunCheckAndOfferAsync()
    {
        FirmwareCheckResult? result;
        try
        {
            // Any exception here is turned into the same warning as a failed check, and null is
            // returned instead of a result.
            result = await _firmwareCheck.CheckAsync();
        }
        catch (Exception)
        {
            _prompt.Inform(
                "Could not check for updates.\n\nCheck your connection and try again.",
                Title,
                PromptSeverity.Warning);
            return null;
        }

        // An update is offered only when the status calls for one and the result also carries a
        // firmware id. Any other result drops to the informational messages below.
        if (result?.Status is FirmwareStatus.UpdateAvailable or FirmwareStatus.MandatoryUpdateRequired
            && result.FirmwareId is { } firmwareId)
        {
            var mandatory = result.Status == FirmwareStatus.MandatoryUpdateRequired;
            // The rollback flag only changes the wording of the prompt; the apply path is the same
            // either way.
            var rollback = FirmwareVersionComparison.IsDowngrade(result.ProgrammerVersion, result.LatestVersion);

            var verb = rollback ? "rollback" : "update";
            var action = rollback ? "Roll back" : "Update";
            var target = rollback ? "Target" : "Latest";

            var message =
                (mandatory ? $"A required programmer firmware {verb} is available.\n\n" :
                             $"A programmer firmware {verb} is available.\n\n") +
                $"Installed: {Display(result.ProgrammerVersion)}\n{target}: {Display(result.LatestVersion)}" +
                (string.IsNullOrWhiteSpace(result.ReleaseNotes) ? "" : $"\n\n{result.ReleaseNotes}") +
                $"\n\n{action} the programmer now? Keep the unit connected and powered until it finishes.";

            // A mandatory update is shown as a warning, but the operator can still decline. The
            // result of the check is then returned unchanged.
            var install = _prompt.Confirm(
                message,
                Title,
                mandatory ? PromptSeverity.Warning : PromptSeverity.Info);

            if (install)
                return await ApplyAsync(firmwareId, result.Sha256Hash!, result.LatestVersion!) ?? result;
            return result;
        }

        // Anything that is not UpToDate or ProgrammerNotConnected, including CheckFailed, gets the
        // generic connection message.
        var (info, severity) = result.Status switch
        {
            FirmwareStatus.UpToDate =>
                ("The programmer firmware (" + Display(result.ProgrammerVersion) + ") is up to date.\nYou are running the latest MELVARIO client.", PromptSeverity.Info),
            FirmwareStatus.ProgrammerNotConnected =>
                ("Connect a programmer to check its firmware for updates.", PromptSeverity.Warning),
            _ =>
                ("Could not check for updates.\n\nCheck your connection and try again.", PromptSeverity.Warning),
        };
        _prompt.Inform(info, Title, severity);
        return result;
    }

    private async Task<FirmwareCheckResult?> ApplyAsync(Guid firmwareId, string expectedSha256, string expectedVersion)
    {
        // A null failure counts as success, and a cancellation is reported apart from other
        // failures.
        var failure = await _ui.RunWithProgress((progress, ct) =>
            _firmwareCheck.UpdateAsync(firmwareId, expectedSha256, progress, ct, expectedVersion));

        FirmwareCheckResult? refreshed = null;
        try
        {
            // The status is checked again whatever the flash outcome. An exception leaves
            // refreshed as null.
            refreshed = await _firmwareCheck.CheckAsync();
        }
        catch (Exception)
        {
        }

        if (failure is null)
        {
            // Tell the server the unit now runs this build. Best effort — the
            // flash itself already worked.
            if (_devices is not null)
            {
                try
                {
                    // Registration runs only after a successful flash and only when a device
                    // service was supplied. A failure here does not change the success message.
                    await _devices.RegisterOrRequestAsync();
                }
                catch (Exception)
                {
                }
            }
            _prompt.Inform("Programmer firmware updated successfully.", "Firmware Update", PromptSeverity.Info);
        }
        else if (failure is OperationCanceledException)
            _prompt.Inform("Firmware update was cancelled.\n\nReconnect the programmer before flashing.", "Firmware Update", PromptSeverity.Warning);
        else
            _prompt.Inform("Firmware update failed.\n\n" + failure.Message + "\n\nReconnect the programmer and try again.", "Firmware Update", PromptSeverity.Error);

        // This may be null, and the caller falls back to the earlier result.
        return refreshed;
    }

    internal static string Display(string? s) => FirmwareVersionFormat.Display(s);
}
