namespace MELVARIO.Shared.Dtos.Credits;

/// <summary>One licence group's credit-pool balance for GET /credits/account/balance.
/// Available = sum of Coverage/Grant (+) minus Consume/AdminDebit/Expire (-) ledger rows for the group;
/// Consumed = count of non-ReturnEntitlement Consume rows for the group. ReturnEntitlement rows are excluded
/// from both (they restore a credit). LicenceGroupName
/// resolves via the LicenceGroup graph relationship, null-tolerant when unresolvable.</summary>
public record CreditBalanceGroupDto(Guid LicenceGroupId, string? LicenceGroupName, int Available, int Consumed);

/// <summary>GET /credits/account/balance response. Credit-user-only; AccountId taken from the token,
/// never the body/route — a caller cannot read another account's balance.</summary>
public record CreditBalanceResponse(IReadOnlyList<CreditBalanceGroupDto> Groups);

/// <summary>One (account, group) partition for GET /admin/credits/balance. Cross-account aggregated
/// shape mirroring AdminPendingByGroupDto + CreditBalanceGroupDto math (Available/Consumed computed the same way);
/// AccountId added so "which account" is answerable, since this is no longer account-scoped.</summary>
public record AccountCreditBalanceDto(Guid AccountId, Guid LicenceGroupId, string? LicenceGroupName, int Available, int Consumed);
