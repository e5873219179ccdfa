namespace MELVARIO.Shared.Privacy;

// Helpers for erased accounts. An erased account keeps its row; its
// email is replaced by a tombstone address under a domain that cannot
// resolve, and surfaces show a neutral label in place of a name.
public static class ErasedAccount
{
    // The domain of every tombstone address; it is not a reachable mailbox.
    public const string EmailDomain = "erased.invalid";

    // The neutral label a UI shows in place of a personal name.
    public const string DisplayName = "Erased account";

    // A tombstone is unique: the local part carries the account key as
    // 32 hex digits, under a domain that cannot resolve.
    public static string TombstoneEmail(System.Guid accountId)
        => $"erased+{accountId:N}@{EmailDomain}";

    /// <summary>
    /// A null email is never a tombstone. Only the domain is matched, ignoring case, so any local
    /// part under it counts.
    /// </summary>
    public static bool IsTombstone(string email)
        => email is not null
           && email.EndsWith("@" + EmailDomain, System.StringComparison.OrdinalIgnoreCase);

    // How a surface reads an account, erased rows included, so a live
    // account and an erased one are told apart by the same one rule.
    public static string Display(string firstName, string lastName, string email)
    {
        // Checked before the name, so an erased row shows the neutral label even if name fields
        // still hold text.
        if (IsTombstone(email))
            return DisplayName;
        string full = (firstName + " " + lastName).Trim();
        // Blank names trim to "", so the email is shown. A null email gives "".
        return full.Length > 0 ? full : email ?? "";
    }
}
