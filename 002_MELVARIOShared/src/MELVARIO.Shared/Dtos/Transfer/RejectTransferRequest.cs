/*
 * Rejection request where, unlike cancellation, the reason has no default and must be given, while
 * notes stay optional.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record RejectTransferRequest(
    string Reason,
    string? Notes = null
);
