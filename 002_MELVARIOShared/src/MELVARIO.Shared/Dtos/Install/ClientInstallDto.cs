/*
 * Immutable record holding an install's id, identifier, optional hostname and last-seen time.
 */
namespace MELVARIO.Shared.Dtos.Install;

public record ClientInstallDto(
    Guid ClientInstallId,
    string InstallUid,
    string? HostnameLabel,
    DateTimeOffset? LastSeenAt);
