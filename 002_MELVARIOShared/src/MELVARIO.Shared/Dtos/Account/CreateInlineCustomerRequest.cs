/*
 * Immutable record with the same three fields as CreateAdminRequest.
 */
namespace MELVARIO.Shared.Dtos.Account;

public record CreateInlineCustomerRequest(string Email, string FirstName, string LastName);
