namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// This installation's identity on the server, plus the machine name.
/// </summary>
public interface IInstallIdentityService
{
    /// <summary>The install UID.</summary>
    string InstallUid { get; }

    /// <summary>The Windows machine name — a display label only.</summary>
    string HostName { get; }
}
