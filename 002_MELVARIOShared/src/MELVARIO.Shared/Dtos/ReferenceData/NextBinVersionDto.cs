/*
 * Immutable record for a version label and number; OfferedCount defaults to 10.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record NextBinVersionDto(
    string Label,
    int Number,
    bool Overwrites,
    int OfferedCount = 10);
