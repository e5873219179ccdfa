/*
 * Response record pairing a signature string with the signed data, both carried as strings.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record SignFlashLogEntryResponse(
    string Signature,
    string SignedDataBase64
);
