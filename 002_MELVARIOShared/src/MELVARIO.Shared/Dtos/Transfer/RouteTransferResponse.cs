/*
 * Response reporting outcome and status as strings, plus the RecipientOverCap boolean flag.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record RouteTransferResponse(string Outcome, string Status, bool RecipientOverCap);
