/*
 * Carries a new system-config value, as a string, along with a reason.
 */
namespace MELVARIO.Shared.Dtos.Admin;

public record UpdateSystemConfigRequest(
    string NewValue,
    string Reason);
