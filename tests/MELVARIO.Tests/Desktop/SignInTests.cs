/*
 * Sign-in flows are covered end to end. Mock email sign-in meets the install seat check, and
 * logout asks first. In-app sign-up is compared with provider sign-up. The portal hand-off runs
 * over the loopback bridge and redeems a single-use ticket. Idle expiry in SessionGuard runs on a
 * test clock. The API handler's 401 is routed to the session guard. Most tests use TestDesktop
 * against the shared ApiFixture. The idle test builds SessionGuard directly with a MockAuthService
 * and its own configuration.
 */
using System.Net;
using System.Net.Http.Json;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Bridge;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Shared.Dtos.Auth;
using MelvarioApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVARIO.Tests.Desktop;

/// <summary>In the programmer collection: disposing a desktop closes the shared programmer line.</summary>
[Collection("Programmer")]
public class SignInTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Mock_sign_in_loads_the_account_and_the_install_seat_check_refuses_a_dealer()
    {
        // The dealer's sign-in is undone by the seat check. The install-limit dialog names this
        // machine, and no current user remains.
        await using var dealer = new TestDesktop(api);
        dealer.Ui.MockEmail = "dealer@melvario.test";
        await dealer.Main.SignInCommand.ExecuteAsync(null);
        Assert.False(dealer.Main.IsSignedIn);
        Assert.Equal(Environment.MachineName, dealer.Ui.InstallLimitShownFor);
        Assert.Null(dealer.Get<IAuthService>().CurrentUser);

        // The admin passes the seat check, gets the Admin tier, and every credit balance reads 0.
        await using var admin = new TestDesktop(api);
        admin.Ui.MockEmail = "admin@melvario.test";
        await admin.Main.SignInCommand.ExecuteAsync(null);
        Assert.True(admin.Main.IsSignedIn);
        Assert.True(admin.Main.IsAdmin);
        Assert.Equal("Admin", admin.Main.AccountPanel.TierLabel);
        Assert.All(admin.Main.AccountPanel.CreditBalances, c => Assert.Equal(0, c.Available));
        Assert.Null(admin.Ui.InstallLimitShownFor);

        await using var nobody = new TestDesktop(api);
        nobody.Ui.MockEmail = "nobody@melvario.test";
        await nobody.Main.SignInCommand.ExecuteAsync(null);
        // An email with no account leaves the sign-in error text shown here.
        Assert.Equal("No account found for that email address.", nobody.Main.SignInErrorText);
    }

    [Fact]
    public async Task Logout_asks_first_and_returns_to_the_signed_out_state()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        // A declined confirmation leaves the session in place; only the accepted second attempt
        // signs out.
        d.Ui.Confirms = _ => false;
        await d.Main.LogoutCommand.ExecuteAsync(null);
        Assert.True(d.Main.IsSignedIn);

        d.Ui.Confirms = _ => true;
        await d.Main.LogoutCommand.ExecuteAsync(null);
        Assert.False(d.Main.IsSignedIn);
        Assert.Equal("Not signed in", d.Main.SignedInText);
        Assert.Null(d.Get<IAuthService>().CurrentUser);
    }

    /// <summary>
    /// An IAuthService that supports only interactive sign-up. SupportsInAppSignUp is false, so the
    /// desktop goes through CreateAccountCommand. Each sign-up makes a user with a fresh random
    /// account id and the given email. SignInAsync and SignUpAsync throw NotSupportedException.
    /// </summary>
    private sealed class ProviderSignUp(string email) : IAuthService
    {
        public AuthUser? CurrentUser { get; private set; }
        public bool IsSignedIn => CurrentUser is not null;
        public bool SupportsInAppSignUp => false;
        /// <summary>
        /// The account header is sent only while a user is signed in.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> ExtraApiHeaders =>
            CurrentUser is { } u ? [new(MockAuthService.AccountHeader, u.AccountId)] : [];
        public Task<AuthUser> SignInAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthUser> SignUpAsync(string e, string f, string l, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AuthUser> SignUpInteractiveAsync(CancellationToken ct = default) =>
            Task.FromResult(CurrentUser = new AuthUser(Guid.NewGuid().ToString(), "unknown", email));
        public Task SignOutAsync() { CurrentUser = null; return Task.CompletedTask; }
        public string? ProviderSignOutUrl => null;
        public Task<AuthUser?> TrySilentSignInAsync(CancellationToken ct = default) => Task.FromResult(CurrentUser);
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
    }

    [Fact]
    public async Task Sign_up_registers_the_account_and_a_taken_email_gets_its_own_message()
    {
        await using var inApp = new TestDesktop(api);
        // In-app sign-up creates the account in the store but does not sign the user in.
        inApp.Main.SignUpEmail = "new.customer@melvario.test";
        inApp.Main.SignUpFirstName = "New";
        inApp.Main.SignUpLastName = "Customer";
        await inApp.Main.SignUpCommand.ExecuteAsync(null);
        Assert.Contains(api.Store.Accounts, a => a.Email == "new.customer@melvario.test" && a.FirstName == "New");
        Assert.False(inApp.Main.IsSignedIn);

        // The provider returns the email of the existing customer, so the API reports the address
        // as taken.
        await using var provider = new TestDesktop(api, provider: new ProviderSignUp("customer@melvario.test"));
        await provider.Main.CreateAccountCommand.ExecuteAsync(null);
        Assert.Contains("already has an MELVARIO account", provider.Main.SignInErrorText);
        Assert.False(provider.Main.IsSignedIn);
    }

    [Fact]
    public async Task Portal_hand_off_continues_the_portal_session_and_a_ticket_works_once()
    {
        await using var desktop = new TestDesktop(api);
        var bridge = desktop.Get<IBridgeHost>();
        var presence = desktop.Get<PortalPresence>();
        var dealer = api.Store.Accounts.First(a => a.Id == ApiFixture.Dealer);

        // The portal's page announces through the loopback listener; a page of any other origin is refused.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The bridge gets the chosen port and the portal URL whose origin it accepts.
        using var listener = new LoopbackBridgeServer(bridge, presence, new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["LoopbackBridge:Port"] = $"{port}", ["WebPortal:Url"] = "https://portal.melvario.test/" }).Build(),
            NullLogger<LoopbackBridgeServer>.Instance);
        await listener.StartAsync(default);
        async Task<HttpStatusCode> AnnounceFrom(string origin)
        {
            var announce = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{port}{MELVARIO.Shared.Auth.LoopbackBridge.AnnouncePath}")
                { Content = JsonContent.Create(new BridgeAnnounce(dealer.Id, dealer.Email, dealer.DisplayName, null)) };
            announce.Headers.Add("Origin", origin);
            return (await new HttpClient().SendAsync(announce)).StatusCode;
        }
        // The listener starts in the background: a page elsewhere tries until it answers.
        var refused = HttpStatusCode.OK;
        // SpinUntil retries for up to 5000 ms. While the listener is not yet accepting, the
        // request throws and the lambda returns false; the first answer received is kept.
        Assert.True(SpinWait.SpinUntil(() => { try { refused = AnnounceFrom("https://elsewhere.example").Result; return true; } catch { return false; } }, 5000));
        Assert.Equal(HttpStatusCode.Forbidden, refused);
        Assert.False(desktop.Main.HasPortalPresence);
        // The portal origin is sent without the trailing slash that the configured URL has, and is
        // still accepted.
        Assert.Equal(HttpStatusCode.OK, await AnnounceFrom("https://portal.melvario.test"));
        Assert.True(desktop.Main.HasPortalPresence);
        Assert.Equal($"Continue as {dealer.DisplayName}", desktop.Main.ContinueAsPortalAccountLabel);

        // The portal, signed in as the dealer, asks the API for a desktop ticket and answers the request.
        var portal = new HttpClient { BaseAddress = api.BaseAddress };
        // The mock account header makes this client act as the dealer when it asks for a ticket.
        portal.DefaultRequestHeaders.Add(MelvarioApiHost.MockAccountHeader, dealer.Id.ToString());
        var issued = await (await portal.PostAsJsonAsync("api/v1/auth/handoff", new IssueHandoffRequest("desktop")))
            .Content.ReadFromJsonAsync<IssueHandoffResponse>();
        // The command is started without awaiting, because it waits for a ticket. The test polls
        // up to 2000 ms for the bridge to want one, then announces and offers the ticket.
        var continuing = desktop.Main.ContinueAsPortalAccountCommand.ExecuteAsync(null);
        SpinWait.SpinUntil(() => presence.TicketWanted, 2000);
        Assert.True(bridge.Announce(new BridgeAnnounce(dealer.Id, dealer.Email, dealer.DisplayName, null)).TicketRequested);
        Assert.True(presence.OfferTicket(issued!.Ticket));
        await continuing;

        // The session was handed over: the API saw its melvario1. token (the seat check then refused the dealer).
        Assert.Equal(Environment.MachineName, desktop.Ui.InstallLimitShownFor);
        Assert.Contains(api.Store.Sessions, s => s.Value.AccountId == dealer.Id);
        // Redeeming the same ticket a second time gets 401, so a ticket works once.
        var reused = await new HttpClient { BaseAddress = api.BaseAddress }
            .PostAsJsonAsync("api/v1/auth/handoff/redeem", new RedeemHandoffRequest(issued.Ticket, "desktop"));
        Assert.Equal(HttpStatusCode.Unauthorized, reused.StatusCode);
    }

    [Fact]
    public async Task Idle_session_expires_unless_there_is_activity_or_an_operation_running()
    {
        var auth = new MockAuthService();
        auth.SetSignedInAccount(new AuthUser(ApiFixture.Dealer.ToString(), "Dan", "dealer@melvario.test"));
        var flash = new EcuFlashStateService();
        // A 10-minute idle timeout, with a clock the test moves by hand and a counter of expiry
        // events.
        var config = new ConfigurationBuilder().AddInMemoryCollection([new("Session:IdleTimeoutMinutes", "10")]).Build();
        using var guard = new SessionGuard(auth, flash, config, NullLogger<SessionGuard>.Instance);
        var now = DateTimeOffset.UtcNow;
        guard.Clock = () => now;
        var expired = 0;
        guard.SessionExpired += (_, _) => expired++;

        // Activity at 0 minutes, a check at 9, activity at 9, and a check at 18 are each under 10
        // minutes from the last activity, so nothing expires.
        guard.RecordActivity();
        now += TimeSpan.FromMinutes(9);
        guard.CheckIdle();
        guard.RecordActivity();
        now += TimeSpan.FromMinutes(9);
        guard.CheckIdle();
        Assert.Equal(0, expired);

        // While a flash runs, 48 minutes of idleness do not expire the session. Ending the flash
        // raises the expiry once, without another CheckIdle call.
        flash.Begin();
        now += TimeSpan.FromMinutes(30);
        guard.CheckIdle();
        Assert.Equal(0, expired);
        flash.End();
        Assert.Equal(1, expired);
    }

    [Fact]
    public async Task The_api_handler_sends_the_identity_and_a_401_reaches_the_session_guard_unless_it_answers_the_sign_in_probe()
    {
        await using var desktop = new TestDesktop(api);
        // The desktop's IAuthService wraps a MockAuthService, which the test reaches through Inner
        // to change the signed-in account.
        var auth = (MockAuthService)((HandedSessionAuthService)desktop.Get<IAuthService>()).Inner;
        auth.SetSignedInAccount(new AuthUser(ApiFixture.Customer.ToString(), "Cara", "customer@melvario.test"));
        var http = desktop.Get<IHttpClientFactory>().CreateClient("melvario-api");
        // The handler attaches the signed-in identity, so /me returns the customer's account.
        var me = await http.GetFromJsonAsync<MELVARIO.Shared.Dtos.Account.AccountMeResponse>("api/v1/accounts/me");
        Assert.Equal(ApiFixture.Customer, me!.AccountId);

        var expired = 0;
        desktop.Get<ISessionGuard>().SessionExpired += (_, _) => expired++;
        // An account id that is not a GUID makes the API answer 401.
        auth.SetSignedInAccount(new AuthUser("not-a-guid", "Nobody", "x@y.z"));
        var probe = new HttpRequestMessage(HttpMethod.Get, "api/v1/accounts/me");
        // With this option set on the request, the 401 does not count as a lost session.
        probe.Options.Set(AuthHttpHandler.NotASessionLoss, true);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(probe)).StatusCode);
        Assert.Equal(0, expired);
        // The same request without the option raises SessionExpired exactly once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/v1/accounts/me")).StatusCode);
        Assert.Equal(1, expired);
    }
}
