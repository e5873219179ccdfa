using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Domain.Services;

public static class EcuCommandPolicy
{
    /// <summary>
    /// Pure role x ECU-status x device-readiness x ownership matrix. Every input is
    /// precomputed data the caller has already loaded — there is no I/O here.
    /// </summary>
    public static AllowedCommandsDto Evaluate(
        EcuStatus ecuStatus,
        AccountRole role,
        DeviceReadiness device,
        bool isForeignOwned,
        bool isOwnedByCaller,
        bool isDeactivatedModel,
        bool hasOpenVerificationFailure,
        bool voltageInRange,
        bool hasPendingTransfer = false)
    {
        // An open verification failure or a pending transfer locks every write command.
        bool verificationLocked = hasOpenVerificationFailure || hasPendingTransfer;

        bool deviceReady = device == DeviceReadiness.Ready;
        // Only Licensed counts; for every role, flash to stock and return to stock require it.
        bool isLicensed = ecuStatus == EcuStatus.Licensed;
        // Foreign ownership blocks every write for every role; Direct Write uses none of this, so
        // it ignores verification locks and ownership.
        bool canWriteNow = deviceReady && voltageInRange && !verificationLocked && !isForeignOwned;

        // A customer writes only a new unit or one of their own, and flashes or returns their own to stock.
        if (role == AccountRole.Customer)
        {
            // Customers can never transfer in or direct write; Verify needs only a ready device,
            // even while writes are locked.
            return new AllowedCommandsDto(
                CanWrite: canWriteNow
                    && !isDeactivatedModel
                    && (ecuStatus == EcuStatus.Unlicensed || (isLicensed && isOwnedByCaller)),
                CanFlashToStock: canWriteNow && isLicensed && isOwnedByCaller,
                CanReturnToStock: canWriteNow && isLicensed && isOwnedByCaller,
                CanVerify: deviceReady,
                CanTransferIn: false,
                CanTransferOut: isOwnedByCaller && !verificationLocked,
                CanDirectWrite: false);
        }

        // Admins do no licensed flashing: read-only, the recovery set and Direct Write.
        // Flash to Stock keeps a licensed unit's licence; Verify - Full checks any detected unit.
        return new AllowedCommandsDto(
            CanWrite: canWriteNow
                && role != AccountRole.Admin
                && !isDeactivatedModel
                && ecuStatus is EcuStatus.Licensed or EcuStatus.Unlicensed,
            CanFlashToStock: canWriteNow
                && !isDeactivatedModel
                && isLicensed,
            CanReturnToStock: canWriteNow && isLicensed,
            CanVerify: deviceReady,
            CanTransferIn: isForeignOwned && !verificationLocked,
            CanTransferOut: isOwnedByCaller && !verificationLocked,
            CanDirectWrite: role == AccountRole.Admin && deviceReady && voltageInRange);
    }
}
