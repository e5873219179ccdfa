/*
 * Decorates another IAuthService with a session handed over from the portal. Continue stores the
 * redeemed user, token and expiry, and while that expiry lies ahead of Clock the handed user and
 * token answer CurrentUser, IsSignedIn, silent sign-in and token requests. Every sign-in, sign-up
 * and sign-out first drops the handed session and then defers to Inner, as all calls do once the
 * expiry has passed.
 */
using MELVARIO.Shared.Dtos.Auth;

namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// Wraps the registered sign-in. After <see cref="Continue"/> it serves the portal's handed-over
/// session (its user and <c>melvario1.</c> token) until the session expires or the operator signs
/// out; otherwise every call goes to <see cref="Inner"/>.
/// </summary>
public sealed class HandedSessionAuthService(IAuthService inner) : IAuthService
{
    private (AuthUser User, string Token, DateTimeOffset ExpiresAt)? _handed;

    public IAuthService Inner { get; } = inner;

    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// The comparison is strict, so at ExpiresAt exactly the session no longer counts; an expired
    /// value is ignored rather than cleared.
    /// </summary>
    private bool Handed => _handed is { } h && h.ExpiresAt > Clock();

    /// <summary>Takes over the portal's session from a redeemed hand-off ticket.</summary>
    public AuthUser Continue(RedeemHandoffResponse session)
    {
        // Trim keeps a missing last name from leaving a trailing space: "Ann" and "" give "Ann".
        var user = new AuthUser(session.AccountId.ToString(), $"{session.FirstName} {session.LastName}".Trim(),
            session.Email, session.Role, session.FirstName, session.LastName);
        _handed = (user, session.Token, session.ExpiresAt);
        return user;
    }

    public AuthUser? CurrentUser => Handed ? _handed!.Value.User : Inner.CurrentUser;

    public bool IsSignedIn => Handed || Inner.IsSignedIn;

    public bool SupportsInAppSignUp => Inner.SupportsInAppSignUp;

    /// <summary>
    /// A handed session sends no extra headers, only its own bearer token.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> ExtraApiHeaders => Handed ? [] : Inner.ExtraApiHeaders;

    public Task<AuthUser> SignInAsync(CancellationToken ct = default)
    {
        _handed = null;
        return Inner.SignInAsync(ct);
    }

    public Task<AuthUser> SignUpAsync(string email, string firstName, string lastName, CancellationToken ct = default)
    {
        _handed = null;
        return Inner.SignUpAsync(email, firstName, lastName, ct);
    }

    public Task<AuthUser> SignUpInteractiveAsync(CancellationToken ct = default)
    {
        _handed = null;
        return Inner.SignUpInteractiveAsync(ct);
    }

    public Task SignOutAsync()
    {
        _handed = null;
        return Inner.SignOutAsync();
    }

    public string? ProviderSignOutUrl => Inner.ProviderSignOutUrl;

    public Task<AuthUser?> TrySilentSignInAsync(CancellationToken ct = default) =>
        Handed ? Task.FromResult<AuthUser?>(_handed!.Value.User) : Inner.TrySilentSignInAsync(ct);

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) =>
        Handed ? Task.FromResult<string?>(_handed!.Value.Token) : Inner.GetAccessTokenAsync(ct);
}
