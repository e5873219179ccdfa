/*
 * Immutable record of an email, first and last name, and business name.
 */
namespace MELVARIO.Shared.Dtos.Account;

public record CreateDealerRequest(string Email, string FirstName, string LastName, string BusinessName);
