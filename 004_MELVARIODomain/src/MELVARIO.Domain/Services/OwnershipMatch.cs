using System;

namespace MELVARIO.Domain.Services;

public static class OwnershipMatch
{
    /// <summary>
    /// An account nominee matches when it IS the recorded owner; without a nominee account
    /// the caller's own account is compared instead. An inline nominee does not resolve to
    /// an account at all and never matches, nor does a unit without a recorded owner.
    /// </summary>
    public static bool NomineeOwnsUnit(
        Guid? ownerAccountId,
        Guid? nomineeAccountId,
        bool nomineeIsInline,
        Guid? callerAccountId)
    {
        if (ownerAccountId is null || nomineeIsInline)
        {
            return false;
        }

        // An account nominee takes precedence; the caller is compared only when no nominee account
        // is given, and a null account never matches.
        var matchAccount = nomineeAccountId ?? callerAccountId;

        return matchAccount is not null && matchAccount == ownerAccountId.Value;
    }
}
