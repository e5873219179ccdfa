/*
 * Value-equality record describing a tune variant together with its ECU model, licence group,
 * rating and timestamps.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

/// <summary>
/// All parameters are required, so the nullable ones must still be passed explicitly.
/// </summary>
public record TuneVariantDto(
    Guid TuneVariantId,
    Guid EcuModelId,
    string EcuModelNumber,
    string Manufacturer,
    string EngineName,
    Guid LicenceGroupId,
    string LicenceGroupName,
    bool IsStock,
    bool IsSupercharged,
    string DisplayName,
    int? HpRating,
    string FuelGrade,
    int? RpmLimit,
    bool IsActive,
    string? Description,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
