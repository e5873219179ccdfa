/*
 * Positional record holding a recipient, licence group and quantity, plus a non-nullable invoice
 * reference string.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record IssueCreditRequest(
    Guid   RecipientAccountId,
    Guid   LicenceGroupId,
    int    Quantity,
    string InvoiceReference);
