namespace MELVARIO.Desktop.Services.Auth;

/// <summary>
/// This installation's identity: the per-install id <see cref="LocalDeviceIdentity"/> keeps, and
/// the machine name as its label.
/// </summary>
public sealed class InstallIdentityService : IInstallIdentityService
{
    private readonly Lazy<string> _installUid = new(() => LocalDeviceIdentity.GetOrCreateAsync().GetAwaiter().GetResult());

    public string InstallUid => _installUid.Value;

    public string HostName => Environment.MachineName;
}
