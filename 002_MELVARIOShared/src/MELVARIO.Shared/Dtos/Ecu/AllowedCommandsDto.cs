namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>Per-status flag of currently-valid actions. The flat
/// shape (instead of a string[] verb list) makes client checks
/// cheap (just field accessors) and keeps the JSON typed for
/// generated clients.</summary>
public record AllowedCommandsDto(
    bool CanWrite,
    bool CanFlashToStock,
    bool CanReturnToStock,
    bool CanVerify,
    bool CanTransferIn,
    bool CanTransferOut,
    bool CanDirectWrite);
