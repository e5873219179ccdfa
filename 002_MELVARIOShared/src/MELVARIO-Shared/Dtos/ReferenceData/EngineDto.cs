namespace MELVARIO.Shared.Dtos.ReferenceData;

public record CreateEngineRequest(
    string Name,
    string? Manufacturer,
    int? CylinderCount,
    int? DisplacementCc
);

public record EngineRefDto(
    Guid EngineId,
    string EngineName
);
