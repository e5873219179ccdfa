/*
 * Carries only the transfer id returned for a direct reassignment.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record DirectReassignResponse(Guid TransferId);
