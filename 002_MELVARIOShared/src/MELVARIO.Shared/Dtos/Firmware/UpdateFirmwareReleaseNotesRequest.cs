/*
 * Request body holding replacement release notes for a firmware; the nullable type lets callers
 * send null.
 */
namespace MELVARIO.Shared.Dtos.Firmware;

public record UpdateFirmwareReleaseNotesRequest(
    string? ReleaseNotes
);
