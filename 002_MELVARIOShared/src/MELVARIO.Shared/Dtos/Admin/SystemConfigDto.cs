namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// One runtime-configuration row: the key, its current value, its value type and description, and
/// when and by which account it was last updated.
/// </summary>
public record SystemConfigDto(
    string ConfigKey,
    string ConfigValue,
    string ValueType,
    string? Description,
    DateTimeOffset UpdatedAt,
    Guid? UpdatedByAccountId);
