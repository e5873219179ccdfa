namespace MELVARIO.Desktop.Services;

/// <summary>
/// Decides whether mock sign-in (<c>Features:UseMockAuth</c>) is honoured. Development and
/// HardwareDemo permit mock sign-in; any other environment signs in through Entra.
/// <para>
/// Failure policy: <see cref="Enforce"/> throws <see cref="InvalidOperationException"/> when the
/// flag is set in an environment that does not permit it.
/// </para>
/// </summary>
public static class MockAuthPolicy
{
    /// <summary>
    /// Environment names in which mock sign-in is permitted (compared case-insensitively).
    /// </summary>
    public static readonly string[] PermittedEnvironments = ["Development", "HardwareDemo"];

    /// <summary>True when the given environment name permits mock sign-in.</summary>
    public static bool Permits(string environmentName) =>
        environmentName is not null
        && Array.Exists(PermittedEnvironments, e => string.Equals(e, environmentName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when mock sign-in is required but the
    /// environment does not permit it. No-op when mock sign-in is not required or the
    /// environment permits it.
    /// </summary>
    public static void Enforce(bool useMockAuth, string environmentName)
    {
        // A null environment name never permits, so a set flag with no environment throws. The
        // message then shows "(unset)".
        if (!useMockAuth || Permits(environmentName))
        {
            return;
        }

        // A set flag in any other environment stops startup here. It is never quietly ignored.
        throw new InvalidOperationException(
            $"Features:UseMockAuth=true is not permitted in the '{environmentName ?? "(unset)"}' environment. " +
            "Mock sign-in exists for the Development and HardwareDemo demo launches only; a production install " +
            "signs in through Entra. Remove the Features:UseMockAuth override, or launch through one of the demo " +
            "launchers.");
    }
}
