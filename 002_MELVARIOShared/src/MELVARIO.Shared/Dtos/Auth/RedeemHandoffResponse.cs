namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Returned by POST /api/auth/redeem when a valid, single-use handoff token is presented.
/// </summary>
public sealed record RedeemHandoffResponse(
    string Token,
    DateTimeOffset ExpiresAt,
    Guid AccountId,
    string Email,
    string FirstName,
    string LastName,
    string Role
);
