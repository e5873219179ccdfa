/*
 * True only when the requested group id appears among the consumed credit group ids, so empty
 * input yields false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVARIO.Domain.Services;

public static class CoverageService
{
    public static bool IsCovered(IEnumerable<Guid> consumedCreditGroupIds, Guid requestedGroupId)
    {
        return consumedCreditGroupIds.Contains(requestedGroupId);
    }
}
