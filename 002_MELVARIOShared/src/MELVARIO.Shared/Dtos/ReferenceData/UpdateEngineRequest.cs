/*
 * Positional record of engine fields to update; only Name is non-nullable.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record UpdateEngineRequest(
    string Name,
    string? Manufacturer,
    int? CylinderCount,
    int? DisplacementCc);
