namespace MELVARIO.Shared.Auth;

/// <summary>
/// The well-known address the desktop tool serves a local HTTP listener
/// on, and the endpoint set the portal's ticket bridge drives. These values
/// are a published contract shared by the portal and the desktop app.
/// </summary>
public static class LoopbackBridge
{
    /// <summary>Fixed port of the local listener.</summary>
    public const int DefaultPort = 47651;

    /// <summary>The bridge origin the portal targets.</summary>
    public const string DefaultUrl = "http://localhost:47651";

    /// <summary>
    /// Presence ping — the portal's "desktop detected" probe.
    /// </summary>
    public const string PresencePath = "/presence";

    /// <summary>POST here to complete the sign-in with a handoff ticket.</summary>
    public const string TicketPath = "/ticket";

    /// <summary>POST here to advertise the active portal session.</summary>
    public const string AnnouncePath = "/announce";

    /// <summary>
    /// Configuration key holding the bridge origin for a portal environment.
    /// </summary>
    public const string PortalConfigKey = "BridgeUrl";

    /// <summary>Announce cadence.</summary>
    public static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(3);

    /// <summary>Desktop presence lifetime.</summary>
    public static readonly TimeSpan PresenceTtl = TimeSpan.FromSeconds(10);

    /// <summary>How long /ticket waits for the desktop to finish the exchange.</summary>
    public static readonly TimeSpan TicketWait = TimeSpan.FromSeconds(20);
}
