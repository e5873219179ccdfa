/*
 * Positional record stating whether login is allowed, with a nullable id and optional message.
 */
namespace MELVARIO.Shared.Dtos.Install;

public record DesktopLoginResponse(Guid? ClientInstallId, bool Allowed, string? CapMessage = null);
