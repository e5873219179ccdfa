namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Compares programmer firmware versions written as dotted numbers, with or without a
/// leading "V" ("V01.00.00", "01.02.03", "1.2").
/// </summary>
public static class FirmwareVersionComparison
{
    /// <summary>True when both versions parse and <paramref name="target"/> is older than <paramref name="current"/>.</summary>
    public static bool IsDowngrade(string? current, string? target) =>
        TryParse(current, out var c) && TryParse(target, out var t) && t < c;

    /// <summary>
    /// A mandatory rollback pins the programmer to exactly the published version; anything
    /// else only moves it forward.
    /// </summary>
    public static bool RequiresExactMatch(bool isMandatory, bool isRollback) => isMandatory && isRollback;

    /// <summary>
    /// True when the programmer should move to <paramref name="target"/>: any difference when
    /// <paramref name="exactMatch"/>, else only a newer target. Null when a version does not parse.
    /// </summary>
    public static bool? NeedsChange(string? current, string target, bool exactMatch)
    {
        if (!TryParse(current, out var c) || !TryParse(target, out var t)) return null;
        return exactMatch ? c != t : t > c;
    }

    internal static bool TryParse(string? text, out Version version)
    {
        version = new Version();
        var s = text?.Trim().TrimStart('V', 'v');
        if (string.IsNullOrEmpty(s)) return false;
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i])) return false;
        }
        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }
}
