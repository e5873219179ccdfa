/*
 * Reports a config key with its values before and after, both as strings.
 */
namespace MELVARIO.Shared.Dtos.Admin;

public record UpdateSystemConfigResponse(
    string ConfigKey,
    string Before,
    string After);
