namespace MELVARIO.Shared.Ecu;

/// <summary>
/// The workshop sheet's notation for the identity an ECU reports: upper-case hex, at least
/// two digits ("24", "4C").
/// </summary>
public static class EcuIdentityNotation
{
    /// <summary>A system/chip code.</summary>
    public static string Format(ushort value) => value.ToString("X2");

    /// <summary>A discernment byte.</summary>
    public static string Format(byte value) => value.ToString("X2");
}
