using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// Reports a device-side verify for a bin file under the given
/// licence key.
/// </summary>
public record PostVerifyRequest(
    Guid LicenceKey,
    Guid BinFileId,
    FlashOperation? Operation = null,
    /// <summary>Optional programmer device the operation ran on.</summary>
    Guid? ProgrammerDeviceId = null,
    /// <summary>Optional protocol used for the operation.</summary>
    Guid? ProtocolUsedId = null,
    /// <summary>Optional nominated owner of the operation;
    /// <c>NomineeIsInline</c> flags an inline nominee.</summary>
    Guid? NominatedOwnerAccountId = null,
    bool NomineeIsInline = false,
    /// <summary>Echoes the confirm id of a prior pre-write
    /// consent confirmation.</summary>
    Guid? ConfirmId = null);
