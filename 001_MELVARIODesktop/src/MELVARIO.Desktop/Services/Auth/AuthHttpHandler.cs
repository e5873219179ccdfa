using System.Net;
using System.Net.Http.Headers;

namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// Puts the signed-in operator on every <c>melvario-api</c> request: the bearer token when there
/// is one, and the sign-in's extra headers. A 401 answer tells the session guard the session is lost.
/// </summary>
public sealed class AuthHttpHandler(IAuthService auth, ISessionGuard sessionGuard) : DelegatingHandler
{
    /// <summary>Set on a request whose 401 is an answer rather than a lost session (the sign-in's accounts/me probe).</summary>
    public static readonly HttpRequestOptionsKey<bool> NotASessionLoss = new("MELVARIO.NotASessionLoss");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (await auth.GetAccessTokenAsync(ct) is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        foreach (var (name, value) in auth.ExtraApiHeaders)
        {
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }

        var response = await base.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized && auth.IsSignedIn
            && !request.Options.TryGetValue(NotASessionLoss, out _))
            sessionGuard.NotifySessionLost($"The server no longer accepts this sign-in ({request.RequestUri?.AbsolutePath}).");
        return response;
    }
}
