namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// Response containing the inline customer session JWT. Includes token expiry
/// so the frontend can launch a countdown timer.
/// </summary>
public record CreateInlineCustomerResponse(
    string Token,
    DateTimeOffset ExpiresAt);
