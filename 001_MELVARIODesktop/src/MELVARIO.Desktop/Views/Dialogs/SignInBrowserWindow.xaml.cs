using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MELVARIO.Desktop.Services.Auth;

namespace MELVARIO.Desktop.Views.Dialogs;

public partial class SignInBrowserWindow : Window
{
    /// <summary>
    /// Per-user WebView2 data folder used by the sign-in browser.
    /// </summary>
    public static readonly string UserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talbetro", "MELVARIO", "WebView2");

    private readonly Uri _authorizationUri;
    private readonly Uri _redirectUri;
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Result does not resume inside a
    /// WebView2 event handler or inside Close().
    /// </summary>
    private readonly TaskCompletionSource<Uri> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes with the URI the browser navigated to when it reached the redirect URI.</summary>
    public Task<Uri> Result => _result.Task;

    public SignInBrowserWindow(Uri authorizationUri, Uri redirectUri)
    {
        InitializeComponent();
        _authorizationUri = authorizationUri;
        _redirectUri = redirectUri;

        // WebView2 reads creation properties only when the core is created, so they must be set
        // before EnsureCoreWebView2Async runs in OnLoaded. Private mode keeps no browsing data
        // between sessions.
        Browser.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = UserDataFolder,
            IsInPrivateModeEnabled = true
        };

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// This runs on every close, including the success, failure and cancel paths. Those paths
    /// complete _result first, and only the first completion sticks, so the exception below applies
    /// only when the window is closed by hand.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        // Closing without the browser having completed the journey is a cancellation.
        _result.TrySetException(new SignInCancelledException());

        // Clear the WebView2 session before disposing, so the next sign-in starts fresh.
        try { Browser.CoreWebView2?.CookieManager.DeleteAllCookies(); }
        catch { /* best effort — the window is closing; a failed clear should not block shutdown */ }

        try { Browser.Dispose(); } catch { /* already tearing down */ }
    }

    /// <summary>Called by the sign-in service when it gives up.</summary>
    public void CloseCancelledBy(System.Threading.CancellationToken ct)
    {
        // The task is completed before Close, so it reports cancellation with ct rather than the
        // SignInCancelledException that OnClosed would set.
        _result.TrySetCanceled(ct);
        Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await Browser.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            // A browser that fails to start surfaces as a failure that keeps the original as the
            // inner exception, not as a cancellation. Setting it before Close keeps OnClosed from
            // replacing it.
            _result.TrySetException(new InvalidOperationException(
                "The sign-in window could not start its browser: " + ex.Message, ex));
            Close();
            return;
        }

        // CoreWebView2 is non-null once EnsureCoreWebView2Async has completed without throwing.
        var core = Browser.CoreWebView2!;

        // Minimal client — no developer tooling, no context menu, no status chrome.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;

        // The handlers are attached before Navigate so the first navigation, including an
        // immediate redirect, is observed.
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;

        // External links would otherwise open a window nobody controls.
        core.NewWindowRequested += (_, args) =>
        {
            // The popup is suppressed even when the link is then rejected.
            args.Handled = true;
            // Only web links go to the system browser; any other scheme would start a local handler.
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var link)
                || (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* best effort */ }
        };

        core.Navigate(_authorizationUri.AbsoluteUri);
    }

    /// <summary>
    /// Stops the browser when it heads for the redirect URI and hands that URI to the caller.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A target that cannot be parsed as an absolute URI is left to navigate normally.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) return;

        if (!EmbeddedSignInWebUi.IsRedirectBack(target, _redirectUri)) return;

        // Hand the redirect to the caller and stop the browser here — the redirect address
        // must never load anything.
        e.Cancel = true;
        // The result is set before Close so the cancellation exception in OnClosed cannot take its
        // place.
        _result.TrySetResult(target);
        Close();
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            Browser.Visibility = Visibility.Visible;
            return;
        }

        // Our own redirect handoff is reported as OperationCanceled because
        // OnNavigationStarting cancelled it. That's not a failure.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

        LoadingPanel.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Collapsed;
        // For example, Timeout gives "The sign-in service did not respond in time. Check the
        // connection, then close this window and try again."
        ErrorText.Text = Describe(e.WebErrorStatus)
                         + " Check the connection, then close this window and try again.";
        ErrorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The common network failures, in user terms. Values come from
    /// <see cref="CoreWebView2WebErrorStatus"/>; the rest fall through to a generic message that
    /// still names the code.
    /// </summary>
    private static string Describe(CoreWebView2WebErrorStatus status) => status switch
    {
        CoreWebView2WebErrorStatus.HostNameNotResolved   => "The sign-in service's address could not be resolved.",
        CoreWebView2WebErrorStatus.Disconnected          => "The network connection was lost.",
        CoreWebView2WebErrorStatus.Timeout               => "The sign-in service did not respond in time.",
        CoreWebView2WebErrorStatus.CannotConnect         => "The sign-in service could not be reached.",
        CoreWebView2WebErrorStatus.ConnectionAborted     => "The connection to the sign-in service was interrupted.",
        _                                                => $"The sign-in service could not be reached ({status}).",
    };
}
