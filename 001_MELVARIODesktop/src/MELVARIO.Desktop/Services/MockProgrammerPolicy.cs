namespace MELVARIO.Desktop.Services;

/// <summary>
/// Decides whether the simulated programmer (<c>Features:UseMockProgrammer</c>) is honoured:
/// Development and HardwareDemo permit it; any other environment must use the real USB programmer.
/// <para>
/// Uses the same permitted environments as <see cref="MockAuthPolicy"/>.
/// </para>
/// </summary>
public static class MockProgrammerPolicy
{
    /// <summary>True when the given environment name permits the mock programmer.</summary>
    public static bool Permits(string environmentName) => MockAuthPolicy.Permits(environmentName);

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when mock programmer is required but the
    /// environment does not permit it. No-op when it is not required or permitted.
    /// </summary>
    public static void Enforce(bool useMockProgrammer, string environmentName)
    {
        // Uses MockAuthPolicy.Permits, so changing its PermittedEnvironments changes both
        // policies. A null environment name throws when the flag is set.
        if (!useMockProgrammer || Permits(environmentName))
        {
            return;
        }

        // Same rule as the mock sign-in check. Only the wording differs.
        throw new InvalidOperationException(
            $"Features:UseMockProgrammer=true is not permitted in the '{environmentName ?? "(unset)"}' " +
            "environment. The simulated programmer exists for the Development and HardwareDemo demo launches " +
            "only; a production install uses the programmer connected to this PC by USB. Remove the " +
            "Features:UseMockProgrammer override, or launch through one of the demo launchers.");
    }
}
