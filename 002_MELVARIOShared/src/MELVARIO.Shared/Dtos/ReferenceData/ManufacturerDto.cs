/*
 * Immutable record carrying a manufacturer's id, name and active flag.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record ManufacturerDto(Guid ManufacturerId, string Name, bool IsActive);
