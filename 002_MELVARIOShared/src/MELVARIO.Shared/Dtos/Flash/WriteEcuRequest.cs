/*
 * Immutable request for an ECU write; the licence, bin file, programmer device, nominated owner
 * and FlashOperation are all positional and must be supplied, though the owner may be null.
 */
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// The trailing parameters are optional; null means not supplied, and CorrectChecksum defaults to
/// false.
/// </summary>
public record WriteEcuRequest(Guid LicenceKey, Guid BinFileId, Guid ProgrammerDeviceId, Guid? NominatedOwnerAccountId,
                              FlashOperation Operation, int? ChecksumType = null, string? InlineCustomerToken = null,
                              Guid? StockBinFileId = null, string? AlnovexKeyHex = null,
                              IReadOnlyList<WriteAcknowledgement>? Acknowledgements = null, int? MelvarioBaseId = null,
                              bool CorrectChecksum = false);
