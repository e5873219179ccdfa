/*
 * Request record with a hex-named key string, a bin file id, and admin notes that default to null
 * when omitted.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record AlnovexPreRegisterRequest(
    string AlnovexKeyHex,
    Guid BinFileId,
    string? AdminNotes = null);
