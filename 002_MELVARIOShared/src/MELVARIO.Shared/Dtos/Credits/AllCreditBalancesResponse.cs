/*
 * Wraps a read-only list of per-account credit balances as one response.
 */
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Credits;

public record AllCreditBalancesResponse(IReadOnlyList<AccountCreditBalanceDto> Balances);
