namespace DiagProtocol
{
    /// <summary>A semantic version: major.minor.patch, with an optional pre-release tag and build.</summary>
    public record U_SemVer(int Major, int Minor, int Patch, string? PreRelease, string? Build);
}
