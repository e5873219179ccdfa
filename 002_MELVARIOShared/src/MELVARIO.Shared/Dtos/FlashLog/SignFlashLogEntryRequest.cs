/*
 * Carries the data to sign as a single Base64-encoded string.
 */
namespace MELVARIO.Shared.Dtos.FlashLog;

public record SignFlashLogEntryRequest(string DataBase64);
