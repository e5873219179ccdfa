using System;
using System.Collections.Generic;
using System.Linq;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Domain.Models;

public record FlashContext(
    EcuStatus EcuStatus,
    Guid RequestedBinLicenceGroupId,
    IReadOnlyList<Guid> EcuCoveredGroupIds,
    bool IsFirstFlash)
{
    public FlashOperation DetermineOperation()
    {
        if (IsFirstFlash)
        {
            return FlashOperation.InitialProgram;
        }

        return IsCovered(RequestedBinLicenceGroupId) ? FlashOperation.SameBin : FlashOperation.Reflash;
    }

    public bool IsCovered(Guid groupId)
    {
        return EcuCoveredGroupIds.Contains(groupId);
    }
}
