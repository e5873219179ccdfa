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
        bool wasTouched = ecuStatus is EcuStatus.Verified or EcuStatus.Owned;

        if (role == AccountRole.Installer)
        {
            return new AllowedCommandsDto(
                AllowRecon: false,
                AllowErase: false,
                AllowFlash:
                    deviceReady && voltageInRange && !verificationLocked
                    && (ecuStatus == EcuStatus.Unknown || isDeactivatedModel),
                AllowBypass: device != DeviceReadiness.Bypassed && !wasTouched,
                AllowUnbypass: false,
                AllowEditFields: false,
                AllowVerify: device != DeviceReadiness.Bypassed);
        }

        return new AllowedCommandsDto(
            AllowRecon: deviceReady
                && voltageInRange
                && !verificationLocked
                && !isDeactivatedModel
                && !isForeignOwned
                && ecuStatus is not (EcuStatus.Verified or EcuStatus.Owned),
            AllowErase: deviceReady
                && voltageInRange
                && !verificationLocked
                && !isDeactivatedModel
                && !isForeignOwned
                && ecuStatus == EcuStatus.Unknown,
            AllowFlash: deviceReady
                && voltageInRange
                && !verificationLocked
                && !isForeignOwned
                && (ecuStatus == EcuStatus.Unknown || isDeactivatedModel),
            AllowBypass: deviceReady && !wasTouched,
            AllowUnbypass: deviceReady && isForeignOwned && !verificationLocked,
            AllowEditFields: (ecuStatus == EcuStatus.Unknown || isDeactivatedModel)
                && !verificationLocked
                && isOwnedByCaller,
            AllowVerify: false);
    }
}
