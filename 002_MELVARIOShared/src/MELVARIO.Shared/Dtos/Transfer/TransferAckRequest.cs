/*
 * Request carrying the displayed text, declared as a non-nullable string with no default.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record TransferAckRequest(string DisplayedText);
