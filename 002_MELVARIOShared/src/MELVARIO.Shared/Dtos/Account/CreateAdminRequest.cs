/*
 * Immutable record of an email, first name and last name.
 */
namespace MELVARIO.Shared.Dtos.Account;

public record CreateAdminRequest(string Email, string FirstName, string LastName);
