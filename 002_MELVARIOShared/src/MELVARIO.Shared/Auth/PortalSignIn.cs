namespace MELVARIO.Shared.Auth;

/// <summary>
/// The shared contract for portal-hosted sign-in.
///
/// ⚠ <b>Published carrier strings — do not change them.</b> They are shared by
/// the portal, the desktop tool and the loopback bridge; changing one breaks
/// installed clients until they update.
/// </summary>
public static class PortalSignIn
{
    // --- Parameter NAMES (values live below) ---------------------------------

    /// <summary>URL parameter selecting the sign-in prompt.</summary>
    public const string PromptParameter = "prompt";
    /// <summary>Choose credentials instead of silently reusing an account.</summary>
    public const string ForceCredentials = "login";
    /// <summary>Create-account value.</summary>
    public const string CreateAccount = "create";

    // --- Create-account intent and probe state -------------------------------

    /// <summary>Create-intent marker key.</summary>
    public const string CreateIntentKey = "melvario.create_intent";
    /// <summary>Create-refused marker key.</summary>
    public const string CreateRefusedKey = "melvario.create_refused";
    /// <summary>Query marker that opts into the create probe.</summary>
    public const string CreateQueryFlag = "melvario_create";
    /// <summary>Marker key that opts into the probe.</summary>
    public const string CreateProbeKey = "melvario.create_probe";
    /// <summary>Probe result, wire value <c>session</c> / <c>none</c> / <c>some</c>.</summary>
    public const string CreateProbeResultKey = "melvario.create_probe_result";
    /// <summary>Authorization code returned to the desktop listener.</summary>
    public const string CreateProbeCodeKey = "melvario.create_probe_code";
    /// <summary>PKCE verifier returned to the desktop.</summary>
    public const string CreateProbeVerifierKey = "melvario.create_probe_verifier";
    /// <summary>OIDC state value that marks the probe callback.</summary>
    public const string CreateProbeState = "melvario-create-probe";
    /// <summary>
    /// Marker key for a pending create-account flow.
    /// </summary>
    public const string CreatePendingKey = "melvario.create_pending";
    /// <summary>Wire value of the probe result: a session exists.</summary>
    public const string ProbeSession = "session";
    /// <summary>Wire value of the probe result: no account.</summary>
    public const string ProbeNone = "none";
    /// <summary>Wire value of the probe result: some account.</summary>
    public const string ProbeSome = "some";

    /// <summary>
    /// Key holding the email of the most recent sign-in, used to prefill the
    /// credential screen.
    /// </summary>
    public const string LastLoginHintKey = "melvario.last_login_hint";
    /// <summary>
    /// Key holding the last create-account trace.
    /// </summary>
    public const string CreateTraceKey = "melvario.create_trace";

    /// <summary>
    /// Open path that starts a portal-brokered sign-in, carrying the one-shot
    /// ticket <c>{PortalUrl}{HandoffPath}?t={ticket}</c>.
    /// </summary>
    public const string HandoffPath = "/open";

    /// <summary>
    /// Query parameter carrying the email hint on the open URL. The hint only
    /// prefills the credential screen and is never identity authority.
    /// </summary>
    public const string HintParameter = "hint";

    /// <summary>Query parameter carrying the ticket on the open URL.</summary>
    public const string TicketParameter = "t";

    /// <summary>
    /// Client API path that mints a handoff ticket.
    /// </summary>
    public const string HandoffMintPath = "api/v1/auth/handoff";

    /// <summary>
    /// Client API path that redeems a handoff ticket for a session.
    /// </summary>
    public const string HandoffRedeemPath = "api/v1/auth/handoff/redeem";

    /// <summary>
    /// Prefix of the session token. Never log the token.
    /// </summary>
    public const string SessionTokenPrefix = "melvario1.";

    /// <summary>
    /// Login-hint parameter name used for prefilling the email field.
    /// </summary>
    public const string MsalLoginHintParameter = "loginHint";

    /// <summary>
    /// Marker that introduces a login hint.
    /// </summary>
    public const string LoginHintMarker = "melvario:login_hint";
}
