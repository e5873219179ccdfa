namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The Development sign-in (<c>Features:UseMockAuth</c>, allowed by <see cref="MockAuthPolicy"/>):
/// no identity provider and no token. The main view model resolves the entered email against the
/// API's account lookup and signs the account in here; every API call then carries the account
/// in the <c>X-Mock-Account-Id</c> header, and the API takes the role from its own records.
/// </summary>
public sealed class MockAuthService : IAuthService
{
    public const string AccountHeader = "X-Mock-Account-Id";

    public AuthUser? CurrentUser { get; private set; }

    public bool IsSignedIn => CurrentUser is not null;

    public bool SupportsInAppSignUp => true;

    public IReadOnlyList<KeyValuePair<string, string>> ExtraApiHeaders =>
        CurrentUser is { } user ? [new(AccountHeader, user.AccountId)] : [];

    /// <summary>Signs in the account the lookup found.</summary>
    public void SetSignedInAccount(AuthUser user) => CurrentUser = user;

    /// <summary>The mock sign-in is resolved by the account lookup; this returns its result.</summary>
    public Task<AuthUser> SignInAsync(CancellationToken ct = default) =>
        CurrentUser is { } user
            ? Task.FromResult(user)
            : throw new InvalidOperationException("The mock sign-in is resolved through the account lookup.");

    /// <summary>A new identity for the email; the API registers it on the next call.</summary>
    public Task<AuthUser> SignUpAsync(string email, string firstName, string lastName, CancellationToken ct = default)
    {
        CurrentUser = new AuthUser(Guid.NewGuid().ToString(), $"{firstName} {lastName}".Trim(), email, null, firstName, lastName);
        return Task.FromResult(CurrentUser);
    }

    public Task<AuthUser> SignUpInteractiveAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("The mock sign-in signs up in the app.");

    public Task SignOutAsync()
    {
        CurrentUser = null;
        return Task.CompletedTask;
    }

    public string? ProviderSignOutUrl => null;

    public Task<AuthUser?> TrySilentSignInAsync(CancellationToken ct = default) => Task.FromResult(CurrentUser);

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
