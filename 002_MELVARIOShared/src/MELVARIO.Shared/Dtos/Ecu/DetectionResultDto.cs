/*
 * Immutable detection result: ECU status, optional ECU summary, allowed commands and optional
 * block reason.
 */
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Ecu
{
    public record DetectionResultDto(
        EcuStatus Status,
        EcuSummaryDto? Ecu,
        AllowedCommandsDto AllowedCommands,
        string? BlockReason);
}
