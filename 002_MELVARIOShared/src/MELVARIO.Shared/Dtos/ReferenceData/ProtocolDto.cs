/*
 * Positional record for one protocol entry; the last three parameters default to null and may be
 * omitted.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record ProtocolDto(
    Guid ProtocolId,
    int? ProtocolNumber,
    string Name,
    string? Description,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    Guid? ManufacturerId = null,
    int? TryOrder = null,
    string? Parameters = null);
