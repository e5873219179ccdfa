/*
 * Request data for updating a tune variant; every field is nullable, and it has no IsStock or
 * EcuModelId.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record UpdateTuneVariantRequest(
    string? DisplayName,
    bool? IsSupercharged,
    Guid? LicenceGroupId,
    int? HpRating,
    string? FuelGrade,
    int? RpmLimit,
    string? Description);
