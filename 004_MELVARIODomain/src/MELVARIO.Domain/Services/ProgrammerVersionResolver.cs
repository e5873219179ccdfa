/*
 * Builds programmer version info from the running image's name and version. The boot version
 * always passes through unchanged. A running application supplies the app version, a running
 * loader overrides the loader version, and anything else leaves app null.
 */
using MELVARIO.Domain.Interfaces;

namespace MELVARIO.Domain.Services;

public static class ProgrammerVersionResolver
{
    /// <summary>
    /// Exact, case-sensitive names, so "prog" counts as neither application nor loader.
    /// </summary>
    public static bool IsApplication(string runningName) =>
        runningName is "PROG" or "PROG_D";

    public static bool IsLoader(string runningName) =>
        runningName is "LOADER" or "LOADER_D";

    public static ProgrammerVersionInfo Resolve(
        string runningName,
        string runningVersion,
        string noInitBootVersion,
        string noInitLoaderVersion)
    {
        // Loader starts from the no-init value, so a blank running version, e.g. "LOADER" with "
        // ", keeps it.
        var loader = noInitLoaderVersion;
        string? app = null;
        if (IsApplication(runningName) && !string.IsNullOrWhiteSpace(runningVersion))
        {
            app = runningVersion;
        }
        else if (IsLoader(runningName) && !string.IsNullOrWhiteSpace(runningVersion))
        {
            loader = runningVersion;
        }
        return new ProgrammerVersionInfo(noInitBootVersion, loader, app);
    }
}
