/*
 * Immutable record pairing a start and end address window with marker strings.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record ModelScanConfigDto(
    int WindowStartAddress,
    int WindowEndAddress,
    string[] Markers);
