using System.Windows;
using MELVARIO.Desktop.Views.Dialogs;
using Microsoft.Identity.Client.Extensibility;

namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The identity provider's pages in the app's own <see cref="SignInBrowserWindow"/>: MSAL hands
/// it the authorization URI and gets back the redirect the browser was sent to.
/// </summary>
public sealed class EmbeddedSignInWebUi : ICustomWebUi
{
    /// <summary>True when <paramref name="target"/> is the redirect back to the app.</summary>
    public static bool IsRedirectBack(Uri target, Uri redirectUri) =>
        string.Equals(target.GetLeftPart(UriPartial.Path).TrimEnd('/'), redirectUri.GetLeftPart(UriPartial.Path).TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);

    public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current.Dispatcher;
        var window = await dispatcher.InvokeAsync(() =>
        {
            var w = new SignInBrowserWindow(authorizationUri, redirectUri) { Owner = Application.Current.MainWindow };
            w.Show();
            return w;
        });
        using var cancel = cancellationToken.Register(() => dispatcher.InvokeAsync(() => window.CloseCancelledBy(cancellationToken)));
        return await window.Result;
    }
}
