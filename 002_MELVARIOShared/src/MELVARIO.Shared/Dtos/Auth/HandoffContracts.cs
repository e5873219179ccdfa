namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Audiences a handoff ticket may name. Kept in step with the backend's
/// handoff service; the values are wire format, so a rename is a breaking change.
/// </summary>
public static class HandoffAudience
{
    public const string Portal = "portal";
    public const string Desktop = "desktop";

    /// <summary>
    /// Exact, case-sensitive match, so null or "Portal" is not known.
    /// </summary>
    public static bool IsKnown(string? audience) =>
        audience == Portal || audience == Desktop;
}
