/*
 * Immutable record carrying one account's identity, string role and tier, status flags, nullable
 * dealer business name and per-group credit balances.
 */
using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Account;

public record AccountMeResponse(
    Guid AccountId,
    string Email,
    string FirstName,
    string LastName,
    string Role,
    string DerivedTier,
    bool IsActive,
    bool EmailVerified,
    string? DealerBusinessName,
    IReadOnlyList<CreditGroupBalanceDto> CreditBalances);
