/*
 * Positional record summarising one firmware release as a list entry, with an active flag and
 * optional release notes.
 */
namespace MELVARIO.Shared.Dtos.Firmware;

public record FirmwareListItemDto(
    Guid FirmwareId,
    string Version,
    bool IsMandatory,
    bool IsActive,
    string? ReleaseNotes,
    DateTimeOffset ReleasedAt
);
