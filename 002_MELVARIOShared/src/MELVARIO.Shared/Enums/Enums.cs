using System.Text.Json.Serialization;
using MELVARIO.Shared.Json;

namespace MELVARIO.Shared.Enums;

/// <summary>
/// Each enum carrying this attribute has its JSON form set by SnakeCaseEnumConverter rather than by
/// the serializer's own defaults.
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<AccountRole>))]
public enum AccountRole { Customer, Dealer, Admin }

[JsonConverter(typeof(SnakeCaseEnumConverter<CreditStatus>))]
public enum CreditStatus { Available, Consumed, Revoked }

[JsonConverter(typeof(SnakeCaseEnumConverter<TuneStatus>))]
public enum TuneStatus { Current, Superseded, Deprecated, Experimental }

/// <summary>
/// License state of an ECU known to the system.
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<EcuStatus>))]
public enum EcuStatus
{
    /// <summary>Customer holds a license that maps to this ECU.</summary>
    Licensed,
    /// <summary>The ECU is known but no license is on file.</summary>
    Unlicensed,
    /// <summary>Previously licensed ECU whose license record is gone.</summary>
    LostRecord,
    /// <summary>
    /// The ECU's license state cannot be verified.
    /// </summary>
    Unverifiable,
}

/// <summary>
/// Readiness of the connected programming device.
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<DeviceReadiness>))]
public enum DeviceReadiness
{
    Ready,
    Attention,
    NoDevice,
    Disabled
}

/// <summary>
/// No converter attribute here, so unlike its neighbours this enum's JSON form follows whatever
/// serializer options the caller supplies.
/// </summary>
public enum DeviceUnreadyReason { None, NoDevice, ForeignOwned, FirmwareUpdateRequired, VoltageOutOfRange, VoltageUnknown, Disabled, Unavailable, NotGenuineProgrammer }

/// <summary>
/// Flash operation type.
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<FlashOperation>))]
public enum FlashOperation
{
    NewFlash,
    Reflash,
    CrossFlash,
    FlashToStock,
    ReturnToStock,
    DirectWrite
}
