using MELVARIO.Shared.Auth;
using MELVARIO.Shared.Dtos.Auth;

namespace MELVARIO.Desktop.Services.Bridge;

/// <summary>
/// The portal session announced over the loopback bridge, and the point where a hand-off
/// ticket the desktop asked for arrives. An announce lives <see cref="LoopbackBridge.PresenceTtl"/>.
/// </summary>
public sealed class PortalPresence
{
    private readonly object _gate = new();
    private BridgeAnnounce? _announce;
    private DateTimeOffset _announcedAt;
    private TaskCompletionSource<string>? _ticket;

    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Raised when an announce arrives.</summary>
    public event Action? Changed;

    /// <summary>The portal account currently announced, or null.</summary>
    public BridgeAnnounce? Current
    {
        get
        {
            lock (_gate)
                return _announce is not null && Clock() - _announcedAt <= LoopbackBridge.PresenceTtl ? _announce : null;
        }
    }

    /// <summary>Whether the desktop is waiting for a ticket.</summary>
    public bool TicketWanted
    {
        get { lock (_gate) return _ticket is not null; }
    }

    /// <summary>Records an announce; a ticket carried with it completes a waiting request.</summary>
    public void Announce(BridgeAnnounce announce)
    {
        lock (_gate)
        {
            _announce = announce;
            _announcedAt = Clock();
        }
        if (announce.Ticket is { } ticket) OfferTicket(ticket);
        Changed?.Invoke();
    }

    /// <summary>Hands a ticket to the waiting request; false when nothing waits.</summary>
    public bool OfferTicket(string ticket)
    {
        lock (_gate)
        {
            var waiting = _ticket;
            _ticket = null;
            return waiting?.TrySetResult(ticket) ?? false;
        }
    }

    /// <summary>Asks the portal for a ticket and waits for it; null when none arrives in time.</summary>
    public async Task<string?> RequestTicketAsync(TimeSpan wait, CancellationToken ct)
    {
        var request = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _ticket = request;
        try
        {
            return await request.Task.WaitAsync(wait, ct);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            lock (_gate)
                if (_ticket == request) _ticket = null;
        }
    }
}
