/*
 * Engine reference-data records: a full read shape with timestamps, a create request holding only
 * caller-supplied fields, and an id-name reference.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record EngineDto(
    Guid         EngineId,
    string       Name,
    string?      Manufacturer,
    int?         CylinderCount,
    int?         DisplacementCc,
    bool         IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public record CreateEngineRequest(
    string Name,
    string? Manufacturer,
    int? CylinderCount,
    int? DisplacementCc
);

/// <summary>
/// Pairs an engine id with its name only.
/// </summary>
public record EngineRefDto(
    Guid EngineId,
    string EngineName
);
