/*
 * Positional record naming an account, licence group and quantity; Reason defaults to null when
 * the caller omits it.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record RemoveCreditRequest(
    Guid    AccountId,
    Guid    LicenceGroupId,
    int     Quantity,
    string? Reason = null);
