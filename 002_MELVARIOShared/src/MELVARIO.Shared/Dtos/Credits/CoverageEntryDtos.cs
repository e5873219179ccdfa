namespace MELVARIO.Shared.Dtos.Credits;

/// <summary>
/// Body for POST /credits/coverage.
/// Mints exactly one (LicenceGroupId, LicenceKey) coverage token, which seats exactly one device under
/// that group at Trial (never licensed). Credit-user-only. Shared request+response model.
/// </summary>
public record CoverageEntryRequest(
    Guid AccountId,
    Guid LicenceGroupId,
    Guid LicenceKey,
    string? PurchaseTransactionRef = null,
    string? Notes = null);

/// <summary>
/// 201 response: the id of the newly minted
/// CreditPurchaseTransaction, which is also the (Type=COVERED, CreditId=X) ledger row's CreditId.
/// </summary>
public record CoverageEntryResponse(Guid CreditId);
