/*
 * Picks the flash operation for a request. A first flash is always NewFlash; otherwise it is
 * Reflash when the requested bin's licence group is among the ECU's covered groups, else
 * CrossFlash.
 */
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
            return FlashOperation.NewFlash;
        }

        return IsCovered(RequestedBinLicenceGroupId) ? FlashOperation.Reflash : FlashOperation.CrossFlash;
    }

    public bool IsCovered(Guid groupId)
    {
        // A linear scan of the list, so an empty list is never covered.
        return EcuCoveredGroupIds.Contains(groupId);
    }
}
