/*
 * Request record with one optional account id, which its nullable type allows to be null.
 */
namespace MELVARIO.Shared.Dtos.Review;

public record AssignReviewRequest(Guid? AssignedToAccountId);
