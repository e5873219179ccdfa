/*
 * Names the licence key and the target account for a direct reassignment, and notes are optional.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record DirectReassignRequest(
    Guid LicenceKey,
    Guid ToAccountId,
    string? Notes = null
);
