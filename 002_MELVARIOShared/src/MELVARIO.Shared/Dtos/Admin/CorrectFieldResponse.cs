namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// Slice 27 — result of a bounded single-record correction (AD-I47).
/// <see cref="Before"/>/<see cref="After"/> are display strings only.
/// </summary>
public record CorrectFieldResponse(
    string EntityType,
    Guid EntityId,
    string FieldName,
    string Before,
    string After);
