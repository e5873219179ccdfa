/*
 * Immutable account-import result: rows processed, accounts created, and per-row outcomes.
 */
namespace MELVARIO.Shared.Dtos.Account;

public record AccountImportResponse(
    int RowsProcessed,
    int AccountsCreated,
    IReadOnlyList<AccountImportRowResult> Rows);
