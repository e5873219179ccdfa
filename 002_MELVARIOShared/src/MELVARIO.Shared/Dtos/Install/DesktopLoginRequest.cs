/*
 * Positional record sending an install identifier; the hostname label defaults to null.
 */
namespace MELVARIO.Shared.Dtos.Install;

public record DesktopLoginRequest(string InstallUid, string? HostnameLabel = null);
