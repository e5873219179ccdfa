/*
 * Immutable record carrying ECU model reference data: identifiers, engine, protocol and harness
 * links, binary size, checksum type, address strings, an active flag and timestamps.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

/// <summary>
/// As a positional record, equality compares every listed value, so two instances with identical
/// fields are equal regardless of reference.
/// </summary>
public record EcuModelDto(
    Guid EcuModelId,
    string ModelNumber,
    string? BinEcuModelNumber,
    EngineRefDto? Engine,
    Guid ProtocolId,
    string ProtocolName,
    int? ProtocolNumber,
    Guid? HarnessId,
    string? HarnessName,
    int BinSizeBytes,
    string? YamahaSerial,
    string? SccNo,
    string? Discernment,
    int? ChecksumType,
    int? MelvarioBaseId,
    string? Description,
    string? ModelNumberText,
    string? ModelNumberTextAddress,
    string? SerialNumberAddress,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt
);
