/*
 * Positional record returning a read-only list of Guids; record equality compares the list
 * reference, not its items.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record RemoveCreditResponse(
    IReadOnlyList<Guid> RevokedCreditIds);
