namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// Result of a bounded single-record correction.
/// <see cref="Before"/>/<see cref="After"/> are display strings only.
/// </summary>
public record CorrectFieldResponse(
    string EntityType,
    Guid EntityId,
    string FieldName,
    string Before,
    string After);
