/*
 * Record whose two parameters both default to null, so it can be built with no arguments.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record ResolveFailedRtsRequest(Guid? StockBinFileId = null, string? AdminNotes = null);
