namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The signed-in operator as the identity provider knows them. <paramref name="RoleHint"/> is only
/// a hint: the API's <c>accounts/me</c> gives the role that counts.
/// </summary>
public sealed record AuthUser(
    string AccountId,
    string Name,
    string Email,
    string? RoleHint = null,
    string? GivenName = null,
    string? FamilyName = null);
