/*
 * Immutable positional record for one firmware release, carrying mandatory and rollback flags,
 * release notes, release time and a SHA-256 hash string.
 */
namespace MELVARIO.Shared.Dtos.Firmware;

public record FirmwareLatestDto(
    Guid   FirmwareId,
    string Version,
    bool   IsMandatory,
    bool   IsRollback,
    string? ReleaseNotes,
    DateTimeOffset ReleasedAt,
    string Sha256Hash         // 다운로드 무결성 검증용
);
