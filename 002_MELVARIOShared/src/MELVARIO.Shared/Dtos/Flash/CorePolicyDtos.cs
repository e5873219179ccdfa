namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>Direct-write (no bin file, no licence) commit step 1. The payload
/// the device writes is the ECU's own pristine factory image read back from
/// the device under the left-hand <c>factory_backup</c> feature. Carries no
/// credit — this path consumes none.</summary>
public record DirectWriteCommitRequest(Guid? ProgrammerDeviceId, Guid? BinFileId, Guid? EcuModelId);

/// <summary>Outcome of the direct-write commit step. <c>Success</c> not
/// <c>Permitted</c> — there is no licence/credit to permit. Server-authored only.</summary>
public record DirectWriteCommitResponse(bool Success, string? Message = null);
