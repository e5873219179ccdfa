using MELVARIO.Desktop.Services.Ecu;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The idle-session rule: a signed-in session expires after <c>Session:IdleTimeoutMinutes</c>
/// (30 by default) without operator activity. Never while an ECU operation runs: signing out
/// mid-write would strand the unit, so an expiry or a lost session waits for the operation to end.
/// </summary>
public sealed class SessionGuard : ISessionGuard
{
    private readonly IAuthService _auth;
    private readonly IEcuFlashStateService _flashState;
    private readonly ILogger<SessionGuard> _log;
    private readonly TimeSpan _idleTimeout;
    private readonly Timer _timer;
    private DateTimeOffset _lastActivity;
    private bool _lostWhileBusy;

    public event EventHandler? SessionExpired;

    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    public SessionGuard(IAuthService auth, IEcuFlashStateService flashState, IConfiguration config, ILogger<SessionGuard> log)
    {
        _auth = auth;
        _flashState = flashState;
        _log = log;
        _idleTimeout = TimeSpan.FromMinutes(config.GetValue("Session:IdleTimeoutMinutes", 30));
        _lastActivity = Clock();
        _flashState.StateChanged += (_, _) => CheckIdle();
        var period = TimeSpan.FromTicks(Math.Max(TimeSpan.FromSeconds(1).Ticks, Math.Min(_idleTimeout.Ticks / 4, TimeSpan.FromSeconds(30).Ticks)));
        _timer = new Timer(_ => CheckIdle(), null, period, period);
    }

    public void RecordActivity() => _lastActivity = Clock();

    public void NotifySessionLost(string reason)
    {
        _log.LogWarning("Session lost: {Reason}", reason);
        _lostWhileBusy = true;
        CheckIdle();
    }

    /// <summary>Expires the session when it is lost or idle too long and no ECU operation runs.</summary>
    internal void CheckIdle()
    {
        if (!_auth.IsSignedIn || _flashState.IsActive) return;
        if (!_lostWhileBusy && Clock() - _lastActivity < _idleTimeout) return;
        _lostWhileBusy = false;
        _lastActivity = Clock();
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer.Dispose();
}
