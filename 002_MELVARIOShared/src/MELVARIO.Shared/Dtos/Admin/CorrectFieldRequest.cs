namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>Correct a fillable tune-record field; the change is logged/audited.</summary>
public record CorrectFieldRequest(
    string EntityType,
    Guid EntityId,
    string FieldName,
    string? NewValue,
    string? Reason);
