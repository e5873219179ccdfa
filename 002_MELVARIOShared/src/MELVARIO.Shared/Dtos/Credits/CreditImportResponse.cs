using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Credits;

// Result of a credit import. Each imported row is an (Email, LicenceGroup,
// Quantity, InvoiceReference) tuple; one row can produce several credits,
// listed in CreditIds. Each row reports its own Success and Error.
public record CreditImportResponse(
    int RowsProcessed,
    int TotalCreditsIssued,
    IReadOnlyList<CreditImportRowResult> Rows);

/// <summary>
/// Echoes the row's input values and RowNumber beside its outcome, so each result can be matched
/// back to its imported row.
/// </summary>
public record CreditImportRowResult(
    int RowNumber,
    string Email,
    string LicenceGroup,
    int Quantity,
    string InvoiceReference,
    bool Success,
    string? Error,
    IReadOnlyList<Guid> CreditIds);
