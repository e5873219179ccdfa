/*
 * Positional record identifying a submission by Guid; AdminNotes is optional and defaults to null
 * when left out.
 */
namespace MELVARIO.Shared.Dtos.Credits;

public record ReturnCreditRequest(
    Guid    SubmissionId,
    string? AdminNotes = null);
