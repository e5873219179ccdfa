namespace MELVARIO.Shared.Dtos.Flash;

using MELVARIO.Shared.Enums;

/// <summary>One customer-facing secondary acknowledgement (key-loaded firmware only).</summary>
public record WriteAcknowledgement(string Type, string DisplayedText);

/// <summary>
/// The single consume transaction. <see cref="NominatedOwnerAccountId"/> is from the
/// non-empty eligible list or null to return the credit; on ReadIdent it is null (the
/// server resolves the registered owner). <see cref="InlineCustomerToken"/> required when
/// the credit is sold-but-not-allocated.
/// </summary>
public record CommitWriteRequest(
    Guid LicenceKey,
    Guid BinFileId,
    Guid ProgrammerDeviceId,
    FlashOperation Operation,
    Guid? NominatedOwnerAccountId,
    string? InlineCustomerToken = null,
    string? DetectedModelNumber = null,
    string? AlnovexKeyHex = null,
    IReadOnlyList<WriteAcknowledgement>? Acknowledgements = null,
    bool ModelNumberWasRead = false,
    int ChecksumRuleVersion = 0);
