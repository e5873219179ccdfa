/*
 * Import outcome records: totals, plus a result for each row with an optional error message.
 */
namespace MELVARIO.Shared.Dtos.Import;

public record ImportResponse(
    int RowsProcessed,
    int RecordsCreated,
    IReadOnlyList<ImportRowResult> Rows);

public record ImportRowResult(
    int RowNumber,
    bool Success,
    string? Error);
