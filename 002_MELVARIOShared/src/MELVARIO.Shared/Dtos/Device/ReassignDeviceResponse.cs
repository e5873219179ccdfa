/*
 * Response record for device reassignment; TransferId is nullable, so callers must handle its
 * absence.
 */
namespace MELVARIO.Shared.Dtos.Device;

public record ReassignDeviceResponse(Guid? TransferId);
