/*
 * Immutable account summary with a single Name field, a typed AccountRole enum, status flags and
 * per-group credit balances.
 */
using System;
using System.Collections.Generic;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Account;

public record AccountSummaryDto(
    Guid AccountId,
    string Email,
    string Name,
    AccountRole Role,
    bool EmailVerified,
    bool IsActive,
    IReadOnlyList<CreditGroupBalanceDto> CreditBalances);
