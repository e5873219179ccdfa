/*
 * Positional record wrapping a read-only Guid list; the generated record equality compares list
 * references, not their contents.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record IssueCreditResponse(
    IReadOnlyList<Guid> CreditIds);
