using MelvarioApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELVARIO.Tests;

/// <summary>
/// The API stand-in hosted in-process on a loopback port, with its own seeded store, and an
/// IHttpClientFactory that hands out the desktop's named clients pointed at it.
/// </summary>
public sealed class ApiFixture : IAsyncLifetime, IHttpClientFactory
{
    public static readonly Guid Admin = Guid.Parse("a0000000-0000-0000-0000-000000000001");
    public static readonly Guid Dealer = Guid.Parse("a0000000-0000-0000-0000-000000000002");
    public static readonly Guid Customer = Guid.Parse("a0000000-0000-0000-0000-000000000003");
    public static readonly Guid OtherDealer = Guid.Parse("a0000000-0000-0000-0000-000000000004");

    private WebApplication? _app;

    public Store Store { get; } = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The account the named clients act as; null sends no identity.</summary>
    public Guid? SignedIn { get; set; } = Dealer;

    /// <summary>Handlers placed in front of the named clients (for example the desktop's own).</summary>
    public Func<HttpMessageHandler, HttpMessageHandler>? Wrap { get; set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free loopback port, so several fixtures can run side by side;
        // the port it chose is read back below.
        _app = MelvarioApiHost.Build(["--urls", "http://127.0.0.1:0"], Store);
        await _app.StartAsync();
        // The bound address is only known once StartAsync has finished, so this line must stay
        // after the start.
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative request paths append to the base address instead of
        // replacing its last segment.
        BaseAddress = new Uri(address.TrimEnd('/') + "/");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    public HttpClient CreateClient(string name)
    {
        HttpMessageHandler handler = new HttpClientHandler();
        // Only the "melvario-api" client gets the wrapping handlers; any other name gets a plain
        // handler.
        if (Wrap is not null && name == "melvario-api") handler = Wrap(handler);
        var client = new HttpClient(handler) { BaseAddress = BaseAddress };
        // While Wrap is set, no account header is added, so any identity has to come from the
        // wrapping handlers.
        if (SignedIn is { } id && name == "melvario-api" && Wrap is null)
            client.DefaultRequestHeaders.Add(MelvarioApiHost.MockAccountHeader, id.ToString());
        return client;
    }
}
