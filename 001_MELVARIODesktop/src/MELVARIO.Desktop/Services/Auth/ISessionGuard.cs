namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// The operator's idle-session rule: a rolling window refreshed by activity; "expired" signs out.
/// </summary>
public interface ISessionGuard : IDisposable
{
    /// <summary>Records operator activity.</summary>
    void RecordActivity();

    /// <summary>
    /// Raised when the session has gone with no activity for too long.
    /// </summary>
    event EventHandler SessionExpired;

    /// <summary>Reports that the session was lost, with the reason.</summary>
    void NotifySessionLost(string reason);
}
