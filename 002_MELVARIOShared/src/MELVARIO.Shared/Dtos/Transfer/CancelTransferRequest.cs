/*
 * Request body for cancelling a transfer, where both the reason and the notes may be left out and
 * default to null.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record CancelTransferRequest(
    string? Reason = null,
    string? Notes = null
);
