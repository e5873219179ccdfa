/*
 * Result of a rejection, carrying only the status as a string.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record RejectTransferResponse(string Status);
