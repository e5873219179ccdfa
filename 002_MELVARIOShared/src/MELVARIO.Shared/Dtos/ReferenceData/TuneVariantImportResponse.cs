/*
 * Reports the outcome of a tune variant import as totals plus one result per row.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record TuneVariantImportResponse(
    int RowsProcessed,
    int VariantsCreated,
    IReadOnlyList<TuneVariantImportRowResult> Rows);

/// <summary>
/// Describes the outcome of one row, identified by RowNumber, with nullable Error and TuneVariantId
/// fields.
/// </summary>
public record TuneVariantImportRowResult(
    int RowNumber,
    string EcuModel,
    string LicenceGroup,
    string DisplayName,
    bool Success,
    string? Error,
    Guid? TuneVariantId);
