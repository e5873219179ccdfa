/*
 * Response record whose only payload is a single success flag.
 */
namespace MELVARIO.Shared.Dtos.Flash;

public record RtsCompleteResponse(bool Success);
