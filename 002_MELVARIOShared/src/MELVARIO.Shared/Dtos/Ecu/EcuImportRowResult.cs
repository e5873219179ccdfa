/*
 * One import row's outcome: its values, a success flag and an optional error.
 */
namespace MELVARIO.Shared.Dtos.Ecu;

public record EcuImportRowResult(
    int RowNumber,
    string? LicenceKey,
    string? EcuModel,
    string? OwnerEmail,
    string? Status,
    bool Success,
    string? Error);
