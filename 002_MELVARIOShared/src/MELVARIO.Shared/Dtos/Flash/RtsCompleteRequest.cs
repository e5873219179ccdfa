/*
 * Request record keyed by licence and stock bin file, with three optional ids that default to
 * null.
 */
namespace MELVARIO.Shared.Dtos.Flash;

public record RtsCompleteRequest(Guid LicenceKey, Guid StockBinFileId, Guid? NominatedOwnerAccountId = null, Guid? ProgrammerDeviceId = null, Guid? ConfirmId = null);
