/*
 * Immutable records describing licence groups, plus request shapes for creating and updating them.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record LicenceGroupDto(
    Guid LicenceGroupId,
    string Name,
    string? Description,
    int? DisplayOrder,
    bool IsActive,
    bool IsStock,
    bool IsDeactivable,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Requests carry no id, flags or timestamps, only name, description and display order.
/// </summary>
public record CreateLicenceGroupRequest(string Name, string? Description, int? DisplayOrder);
public record UpdateLicenceGroupRequest(string Name, string? Description, int? DisplayOrder);
