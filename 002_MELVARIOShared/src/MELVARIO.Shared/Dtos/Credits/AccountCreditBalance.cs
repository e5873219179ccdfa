namespace MELVARIO.Shared.Dtos.Credits;

/// <summary>One licence group's credit-pool balance for GET /credits/account/balance (story 3.11).
/// Available = sum of Coverage/Grant (+) minus Consume/AdminDebit/Expire (-) ledger rows for the group;
/// Consumed = count of non-ReturnEntitlement Consume rows for the group. ReturnEntitlement rows are excluded
/// from both (restoration, per RETURNOFLICENCE-ENTITLEMENT-CONTRACT A#48 field notes). LicenceGroupName
/// resolves via the LicenceGroup graph relationship (A#45), null-tolerant when unresolvable.</summary>
public record CreditBalanceGroupDto(Guid LicenceGroupId, string? LicenceGroupName, int Available, int Consumed);

/// <summary>GET /credits/account/balance response. Credit-user-only (A#73); AccountId taken from the token,
/// never the body/route — a caller cannot read another account's balance.</summary>
public record CreditBalanceResponse(IReadOnlyList<CreditBalanceGroupDto> Groups);

/// <summary>Story 5.28: one (account, group) partition for GET /admin/credits/balance. Cross-account aggregated
/// shape mirroring AdminPendingByGroupDto + CreditBalanceGroupDto math (Available/Consumed as 3.11 gates compute);
/// AccountId added so "which account" is answerable, since this is no longer account-scoped (5.28 Type C guard).</summary>
public record AccountCreditBalanceDto(Guid AccountId, Guid LicenceGroupId, string? LicenceGroupName, int Available, int Consumed);
