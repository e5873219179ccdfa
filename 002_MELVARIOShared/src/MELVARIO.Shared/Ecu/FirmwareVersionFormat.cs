namespace MELVARIO.Shared.Ecu;

/// <summary>How a programmer firmware version is shown to the operator.</summary>
public static class FirmwareVersionFormat
{
    /// <summary>
    /// "V01.02.03" and "01.02.03" both show as "1.2.3"; a version that does not parse is
    /// shown as it is, and a missing one as "—".
    /// </summary>
    public static string Display(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return "—";
        if (!FirmwareVersionComparison.TryParse(version, out _)) return version.Trim();
        return string.Join(".", version.Trim().TrimStart('V', 'v').Split('.').Select(p => int.Parse(p).ToString()));
    }
}
