namespace MELVARIO.Shared.Validation;

// One email-address rule for the whole platform. It checks SHAPE only —
// it can not prove the domain exists.
public static class EmailRules
{
    // One message with an example.
    public const string Message = "Enter a valid email address, for example name@example.com.";

    // RFC 5321 caps the full forward-path at 254 octets. Cap only.
    public const int MaxLength = 254;

    // local@domain, exactly one '@', non-empty local part, a domain
    // containing '.' with no leading or trailing dot, no whitespace
    // anywhere, and not longer than MaxLength.
    public static bool IsValid(string email)
    {
        // Null, empty or all-whitespace input is rejected before any indexing.
        if (string.IsNullOrWhiteSpace(email)) return false;
        if (email.Length > MaxLength)         return false;
        foreach (char c in email)
            if (char.IsWhiteSpace(c))         return false;

        int at = email.IndexOf('@');
        // -1 means no '@', and 0 means '@' comes first with no local part.
        if (at <= 0)                          return false;   // need a local part
        if (email.IndexOf('@', at + 1) >= 0)  return false;   // exactly one '@'

        string domain = email.Substring(at + 1);
        if (domain.Length == 0)               return false;
        if (domain.StartsWith('.'))           return false;
        if (domain.EndsWith('.'))             return false;
        if (!domain.Contains('.'))            return false;   // needs a TLD dot
        return true;
    }
}
