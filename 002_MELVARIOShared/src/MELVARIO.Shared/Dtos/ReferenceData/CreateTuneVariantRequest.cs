/*
 * Request data for creating a tune variant; the nullable fields, such as HpRating, may be left
 * empty.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record CreateTuneVariantRequest(
    Guid EcuModelId,
    Guid LicenceGroupId,
    bool IsStock,
    bool IsSupercharged,
    string DisplayName,
    int? HpRating,
    string? FuelGrade,
    int? RpmLimit,
    string? Description);
