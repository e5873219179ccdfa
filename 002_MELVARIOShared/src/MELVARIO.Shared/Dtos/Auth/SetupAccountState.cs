namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>
/// Setup-account lifecycle, encoded on the wire as lower-case tokens.
/// <list type="bullet">
/// <item><description><see cref="None"/> — the account has never been allocated.</description></item>
/// <item><description><see cref="Disabled"/> — allocated, but the setup
/// credential is no longer usable.</description></item>
/// <item><description><see cref="Active"/> — a setup credential is armed.</description></item>
/// </list>
/// </summary>
public static class SetupAccountState
{
    /// <summary>
    /// These strings are the wire encoding; changing a value alters what is sent, while renaming a
    /// constant does not.
    /// </summary>
    public const string None      = "none";
    public const string Disabled  = "disabled";
    public const string Active    = "active";
}
