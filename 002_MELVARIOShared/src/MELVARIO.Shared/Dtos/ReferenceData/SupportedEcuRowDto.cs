/*
 * Positional record for one supported ECU row; the last five parameters default to null, so
 * callers may omit them.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record SupportedEcuRowDto(
    Guid EcuModelId,
    string? Engine,
    string EcuModel,
    string? Harness,
    string? LicenceGroup,
    string? TuneName,
    bool IsSupercharged,
    int? HpRating = null,
    string? FuelGrade = null,
    int? RpmLimit = null,
    string? HarnessPartNumber = null,
    string? Manufacturer = null);
