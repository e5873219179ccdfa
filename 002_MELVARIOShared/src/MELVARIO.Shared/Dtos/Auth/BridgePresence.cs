namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// What one tool tells the other it has signed in.
/// </summary>
/// <param name="SignedIn">Whether any account is signed in right now.</param>
/// <param name="AccountId">
/// The signed-in account. Null when <paramref name="SignedIn"/> is false.
/// </param>
/// <param name="Email">Account email, for display only.</param>
/// <param name="Name">Account display name, for display only.</param>
public sealed record BridgePresence(bool SignedIn, Guid? AccountId, string? Email, string? Name)
{
    /// <summary>
    /// Nobody signed in.
    /// </summary>
    public static readonly BridgePresence Nobody = new(false, null, null, null);
}
