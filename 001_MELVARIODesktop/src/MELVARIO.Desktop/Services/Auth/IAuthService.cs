namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// Operator sign-in.
/// </summary>
public interface IAuthService
{
    AuthUser? CurrentUser { get; }

    bool IsSignedIn { get; }

    /// <summary>Whether in-app sign-up via <see cref="SignUpAsync"/> is available.</summary>
    bool SupportsInAppSignUp { get; }

    /// <summary>
    /// Extra name/value pairs for API requests. Because they are a list of pairs, a name may appear
    /// more than once.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>> ExtraApiHeaders { get; }

    /// <summary>
    /// Interactive sign-in, unlike TrySilentSignInAsync. It returns a user rather than null.
    /// </summary>
    Task<AuthUser> SignInAsync(CancellationToken ct = default);

    /// <summary>In-app sign-up.</summary>
    Task<AuthUser> SignUpAsync(string email, string firstName, string lastName, CancellationToken ct = default);

    /// <summary>
    /// Interactive sign-up — opens the provider's own registration page.
    /// </summary>
    Task<AuthUser> SignUpInteractiveAsync(CancellationToken ct = default);

    Task SignOutAsync();

    /// <summary>
    /// The provider's end-session URL, or null.
    /// </summary>
    string? ProviderSignOutUrl { get; }

    /// <summary>Restore the session without opening a browser; null if none.</summary>
    Task<AuthUser?> TrySilentSignInAsync(CancellationToken ct = default);

    /// <summary>Bearer access token; null when signed out.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
