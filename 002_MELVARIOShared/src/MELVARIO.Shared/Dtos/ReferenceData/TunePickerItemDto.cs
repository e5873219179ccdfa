/*
 * Positional record with value equality that carries one selectable tune, identified by its bin
 * file id.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

/// <summary>
/// The last four parameters are optional: RpmLimit, Description and VersionComments default to
/// null, and IsStock defaults to false.
/// </summary>
public record TunePickerItemDto(
    Guid BinFileId,
    string DisplayName,
    string LicenceGroupName,
    string VersionLabel,
    bool IsSupercharged,
    int? HpRating,
    string FuelGrade,
    int? RpmLimit = null,
    bool IsStock = false,
    string? Description = null,
    string? VersionComments = null);
