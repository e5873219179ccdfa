namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// Items holds one page only. TotalCount and PageSize give the page count, e.g. 45 accounts at 20
/// per page makes 3 pages.
/// </summary>
public record AccountPageResponse(
    List<AccountListItemDto> Items,
    int TotalCount,
    int Page,
    int PageSize
);

/// <summary>
/// The three provenance fields default to null, so callers constructing this record positionally
/// can leave them out.
/// </summary>
public record AccountListItemDto(
    Guid AccountId,
    string Email,
    string FirstName,
    string LastName,
    string Role,
    string DerivedTier,
    bool IsActive,
    bool EmailVerified,
    DateTimeOffset CreatedAt,
    int OwnedEcuCount,
    int? EcuCap,
    int AvailableCredits,
    int OwnedDeviceCount,
    // Provenance — where this account came from and who created it.
    string? CreatedVia = null,
    Guid? CreatedByAccountId = null,
    string? CreatedByName = null
);

/// <summary>
/// Per-row outcome of an admin CSV import.
/// </summary>
public record AccountImportRowResult(
    int    RowNumber,
    string Email,
    string FirstName,
    string LastName,
    string Role,
    string? BusinessName,
    bool   Success,
    string? Error,
    Guid?  AccountId
);

/// <summary>
/// Single-account lookup used to resolve which account belongs to an
/// email so a Device can be reassigned. Deliberately thin: no email
/// address and no financial / relationship data is returned.
///
/// EmailVerified lets a caller flag candidates whose email has not
/// been confirmed yet.
/// </summary>
public record AccountLookupResponse(
    Guid   AccountId,
    string DisplayName,
    bool   EmailVerified = true
);
