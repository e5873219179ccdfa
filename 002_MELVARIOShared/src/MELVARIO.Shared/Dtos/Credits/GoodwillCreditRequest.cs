/*
 * Positional record holding a recipient account, licence group and quantity, with no invoice
 * reference field.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record GoodwillCreditRequest(
    Guid RecipientAccountId,
    Guid LicenceGroupId,
    int  Quantity);
