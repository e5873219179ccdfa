/*
 * Immutable request and response records for flash work: a pre-write check that answers whether to
 * proceed, with an optional reason, recording an acknowledgement and getting its id back, and
 * resolving a custom bin by tune id and SHA-256 hash.
 */
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>Post-verify outcome.</summary>
public record PostVerifyResponse(bool Success);
/// <summary>
/// The first five parameters are required; the trailing ones have defaults, so callers can omit
/// them.
/// </summary>
public record PreWriteCheckRequest(Guid BinFileId, Guid ProgrammerDeviceId, FlashOperation Operation,
    Guid? ExistingLicenceKey, Guid? NominatedOwnerAccountId,
    string? DetectedModelNumber = null, string? AlnovexKeyHex = null, bool ModelNumberWasRead = false,
    bool BeforeWaivers = false, bool NomineeIsInline = false, int ChecksumRuleVersion = 0);
public record PreWriteCheckResponse(bool CanProceed, string? BlockReason);
public record RecordAckRequest(string AcknowledgementType, Guid LicenceKey, string DisplayedText, string? Details = null);
public record RecordAckResponse(Guid AcknowledgementId);
public record ResolveCustomBinRequest(long TuneId, string Sha256Hash, Guid? ConnectedEcuModelId = null);
