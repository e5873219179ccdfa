/*
 * Request body carrying a bin file's comments; Comments is nullable, so null is accepted.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record UpdateBinFileCommentsRequest(string? Comments);
