/*
 * Reports an ECU import's totals alongside one result record per processed row.
 */
namespace MELVARIO.Shared.Dtos.Ecu;

public record EcuImportResponse(
    int RowsProcessed,
    int EcusCreated,
    IReadOnlyList<EcuImportRowResult> Rows);
