/*
 * Carries one account's identity, role, creation source, active flag and creation time as an
 * immutable record.
 */
namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// The creator fields default to null, so construction can omit them.
/// </summary>
public record UnverifiedAccountSummary(
    Guid    AccountId,
    string  Email,
    string? FirstName,
    string? LastName,
    string  Role,
    string  CreatedVia,
    bool    IsActive,
    DateTimeOffset CreatedAt,
    Guid?   CreatedByAccountId = null,
    string? CreatedByName = null);
