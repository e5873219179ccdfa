/*
 * Serves the portal's bridge on a localhost HttpListener as a hosted background service.
 * ExecuteAsync binds the port, accepts requests in a loop and hands each one to HandleAsync on the
 * thread pool, so a slow request does not hold up the next accept. HandleAsync adds CORS headers
 * for the configured portal origin and refuses any other origin. It routes by method and path to
 * the bridge host or PortalPresence, and turns exceptions into status codes: 404 for an unknown
 * route, 409 for a refused state and 400 for anything else.
 */
using System.Net;
using System.Text.Json;
using MELVARIO.Shared.Auth;
using MELVARIO.Shared.Dtos.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Bridge;

/// <summary>
/// The local listener the portal's bridge talks to (<see cref="LoopbackBridge"/>): GET
/// <c>/presence</c>, POST <c>/announce</c> and POST <c>/ticket</c>. A port already in use only
/// means there is no bridge this run; the start carries on.
/// </summary>
public sealed class LoopbackBridgeServer(IBridgeHost host, PortalPresence presence, IConfiguration config,
    ILogger<LoopbackBridgeServer> log) : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase names on replies and case-insensitive property matching on
    /// request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The port listened on (<c>LoopbackBridge:Port</c>, else the published one).</summary>
    public int Port { get; } = config.GetValue("LoopbackBridge:Port", LoopbackBridge.DefaultPort);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var listener = new HttpListener();
        // HttpListener requires the prefix to end in a slash.
        listener.Prefixes.Add($"http://localhost:{Port}/");
        try
        {
            // Start throws HttpListenerException when the prefix cannot be registered, for example
            // when another process holds the port.
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            log.LogWarning(ex, "Loopback bridge not started: port {Port} is unavailable", Port);
            return;
        }

        // Stopping the listener on shutdown makes the pending GetContextAsync throw, which is how
        // the loop below wakes from its wait.
        using var stop = stoppingToken.Register(listener.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // The first catch applies only once shutdown is requested, so the exception Stop
            // causes ends the loop quietly. An HttpListenerException outside shutdown is logged
            // and also ends the loop.
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (stoppingToken.IsCancellationRequested) { break; }
            catch (HttpListenerException ex) { log.LogWarning(ex, "Loopback bridge stopped"); break; }
            // Each request runs on its own discarded task, and HandleAsync catches its own
            // failures.
            _ = Task.Run(() => HandleAsync(ctx, stoppingToken), stoppingToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var response = ctx.Response;
        try
        {
            // Only the scheme, host and port of the configured portal URL are kept, because a
            // browser's Origin header carries no path. With no setting the origin is null.
            var portalOrigin = config["WebPortal:Url"] is { Length: > 0 } portal
                ? new Uri(portal).GetLeftPart(UriPartial.Authority)
                : null;
            if (portalOrigin is not null)
            {
                // These headers are added before the origin test, so the refusal and the OPTIONS
                // preflight answer both carry them.
                response.AddHeader("Access-Control-Allow-Origin", portalOrigin);
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            }

            // Only the portal's pages talk to the bridge: a request from any other origin is refused unread.
            if (ctx.Request.Headers["Origin"] != portalOrigin)
            {
                response.StatusCode = 403;
                return;
            }

            var path = ctx.Request.Url?.AbsolutePath;
            // OPTIONS on any path answers 204 for the browser's preflight. A missing ticket is
            // offered as an empty string, and a ticket that PortalPresence does not take (nothing
            // waiting) becomes 409. Any other method and path pair becomes 404.
            object? reply = (ctx.Request.HttpMethod, path) switch
            {
                ("OPTIONS", _) => null,
                ("GET", LoopbackBridge.PresencePath) => await host.PresenceAsync(ct),
                ("POST", LoopbackBridge.AnnouncePath) => host.Announce(await ReadAsync<BridgeAnnounce>(ctx, ct)),
                ("POST", LoopbackBridge.TicketPath) => presence.OfferTicket((await ReadAsync<BridgeTicketReply>(ctx, ct)).Ticket ?? "")
                    ? null : throw new InvalidOperationException("No sign-in is waiting for a ticket."),
                _ => throw new KeyNotFoundException(path),
            };
            // The status is set before any body bytes are written, because HttpListener sends the
            // headers on the first write. A null reply gives 204; a value gives 200 with JSON.
            response.StatusCode = reply is null ? 204 : 200;
            if (reply is not null)
            {
                response.ContentType = "application/json";
                // The reply is serialised by its runtime type, so all of its properties are
                // written, not only those of object.
                await JsonSerializer.SerializeAsync(response.OutputStream, reply, reply.GetType(), Json, ct);
            }
        }
        catch (KeyNotFoundException) { response.StatusCode = 404; }
        catch (InvalidOperationException) { response.StatusCode = 409; }
        catch (Exception ex)
        {
            // Anything else, such as malformed or empty JSON from ReadAsync, is treated as a bad
            // request.
            log.LogWarning(ex, "Loopback bridge request failed");
            response.StatusCode = 400;
        }
        finally
        {
            // Close ends every response, including the early 403 and the error paths.
            response.Close();
        }
    }

    /// <summary>
    /// A body of literal JSON null deserialises to null. It is turned into a JsonException so that
    /// it lands in the 400 path.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpListenerContext ctx, CancellationToken ct) =>
        await JsonSerializer.DeserializeAsync<T>(ctx.Request.InputStream, Json, ct)
        ?? throw new JsonException("Empty body.");
}
