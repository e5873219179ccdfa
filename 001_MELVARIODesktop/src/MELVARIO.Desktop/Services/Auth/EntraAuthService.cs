/*
 * Builds one MSAL public client from configuration and keeps its user token cache in a per-user
 * file encrypted with DPAPI, so a later start can restore the session silently. Interactive
 * sign-in and sign-up both go through InteractiveAsync with the embedded web UI and differ only in
 * the prompt and the extra query parameters. Every token result from an interactive or silent
 * sign-in passes through Adopt, which records the MSAL account and builds CurrentUser from the
 * token's claims. GetAccessTokenAsync depends on that recorded account, so it returns null until a
 * sign-in or silent restore has succeeded.
 */
using MELVARIO.Shared.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;

namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The production sign-in: Microsoft Entra External ID through MSAL, interactive (authorization
/// code with PKCE, in <see cref="EmbeddedSignInWebUi"/>), restored silently from MSAL's token
/// cache, and sign-up through the provider's own page (<c>prompt=create</c>). Settings:
/// <c>Entra:ClientId</c>, <c>Entra:Authority</c>, <c>Entra:Scopes</c>, <c>Entra:RedirectUri</c>.
/// </summary>
public sealed class EntraAuthService : IAuthService
{
    /// <summary>
    /// The cache file sits in a MELVARIO folder under the local application data folder and is
    /// shared by every instance of this class.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELVARIO", "msal-cache.bin");

    private readonly IPublicClientApplication _app;
    private readonly string[] _scopes;
    private readonly string _authority;
    /// <summary>
    /// Set only by Adopt and cleared by SignOutAsync; while it is null no access token can be
    /// requested.
    /// </summary>
    private IAccount? _account;

    public EntraAuthService(IConfiguration config)
    {
        _authority = config["Entra:Authority"] ?? "https://login.microsoftonline.com/common/";
        // Scopes are space-separated, and RemoveEmptyEntries keeps a doubled space from producing
        // an empty scope: "openid  profile" gives two scopes.
        _scopes = (config["Entra:Scopes"] ?? "openid profile").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _app = PublicClientApplicationBuilder.Create(config["Entra:ClientId"] ?? "00000000-0000-0000-0000-000000000000")
            .WithAuthority(_authority)
            .WithRedirectUri(config["Entra:RedirectUri"] ?? "http://localhost")
            .Build();
        // Before MSAL reads its cache, the file is decrypted for the current Windows user and
        // loaded; with no file the cache stays empty.
        _app.UserTokenCache.SetBeforeAccess(args =>
        {
            try
            {
                if (File.Exists(CachePath))
                    args.TokenCache.DeserializeMsalV3(System.Security.Cryptography.ProtectedData.Unprotect(
                        File.ReadAllBytes(CachePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { /* a cache that cannot be read means an interactive sign-in */ }
        });
        _app.UserTokenCache.SetAfterAccess(args =>
        {
            // The file is rewritten only when MSAL changed the cache, not after every read.
            if (!args.HasStateChanged) return;
            // WriteAllBytes does not create folders, so the MELVARIO folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllBytes(CachePath, System.Security.Cryptography.ProtectedData.Protect(
                args.TokenCache.SerializeMsalV3(), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        });
    }

    public AuthUser? CurrentUser { get; private set; }

    public bool IsSignedIn => CurrentUser is not null;

    /// <summary>
    /// SignUpAsync throws; accounts are created through SignUpInteractiveAsync instead.
    /// </summary>
    public bool SupportsInAppSignUp => false;

    /// <summary>
    /// Requests carry only the bearer token that AuthHttpHandler adds.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> ExtraApiHeaders => [];

    /// <summary>The provider's end-session page, which ends its own browser session.</summary>
    public string? ProviderSignOutUrl => _authority.TrimEnd('/') + "/oauth2/v2.0/logout";

    /// <summary>True for the name a provider fills in when it collected none.</summary>
    public static bool IsProviderPlaceholderName(string? name) =>
        string.IsNullOrWhiteSpace(name) || name.Trim().Equals("unknown", StringComparison.OrdinalIgnoreCase);

    public Task<AuthUser> SignInAsync(CancellationToken ct = default) =>
        InteractiveAsync(Prompt.SelectAccount, null, ct);

    public Task<AuthUser> SignUpAsync(string email, string firstName, string lastName, CancellationToken ct = default) =>
        throw new NotSupportedException("Accounts are created on the identity provider's own page.");

    /// <summary>
    /// Sign-up is the interactive flow with no forced prompt plus PortalSignIn's prompt parameter
    /// set to its create-account value.
    /// </summary>
    public Task<AuthUser> SignUpInteractiveAsync(CancellationToken ct = default) =>
        InteractiveAsync(Prompt.NoPrompt, new Dictionary<string, string> { [PortalSignIn.PromptParameter] = PortalSignIn.CreateAccount }, ct);

    public async Task SignOutAsync()
    {
        // Every cached account is removed, not only the current one, and the after-access hook
        // writes the emptied cache back to the file.
        foreach (var account in await _app.GetAccountsAsync())
            await _app.RemoveAsync(account);
        _account = null;
        CurrentUser = null;
    }

    public async Task<AuthUser?> TrySilentSignInAsync(CancellationToken ct = default)
    {
        // Only the first cached account is tried; any others are ignored.
        var account = (await _app.GetAccountsAsync()).FirstOrDefault();
        if (account is null) return null;
        try
        {
            return Adopt(await _app.AcquireTokenSilent(_scopes, account).ExecuteAsync(ct));
        }
        catch (MsalUiRequiredException)
        {
            // A cache that needs interaction gives null so the caller can fall back to an
            // interactive sign-in; any other MSAL exception propagates.
            return null;
        }
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (_account is null) return null;
        // MsalUiRequiredException is not caught here, so a token that needs interaction reaches
        // the caller as that exception.
        var result = await _app.AcquireTokenSilent(_scopes, _account).ExecuteAsync(ct);
        return result.AccessToken;
    }

    private async Task<AuthUser> InteractiveAsync(Prompt prompt, Dictionary<string, string>? extra, CancellationToken ct)
    {
        var request = _app.AcquireTokenInteractive(_scopes)
            .WithPrompt(prompt)
            .WithCustomWebUi(new EmbeddedSignInWebUi());
        if (extra is not null) request = request.WithExtraQueryParameters(extra);
        return Adopt(await request.ExecuteAsync(ct));
    }

    private AuthUser Adopt(AuthenticationResult result)
    {
        _account = result.Account;
        var claims = result.ClaimsPrincipal;
        string? Claim(string type) => claims?.FindFirst(type)?.Value;
        // Each field falls back in order: id is oid, else UniqueId; name is name, else Username;
        // email is email, else emails, else Username. The role is always null.
        CurrentUser = new AuthUser(Claim("oid") ?? result.UniqueId, Claim("name") ?? result.Account.Username,
            Claim("email") ?? Claim("emails") ?? result.Account.Username, null, Claim("given_name"), Claim("family_name"));
        return CurrentUser;
    }
}
