using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The ECU state handed to the session once detection is confirmed. Derived from the backend resolve
/// outcome. Carries the serial / 0x24 / 0x4C the workshop sheet shows so the tech can match it to the
/// device, and the Alnovex Key from the resolved model identity. The fields below the first block are
/// the resolved identity's own facts, forwarded verbatim; the display properties format the identity
/// in the same notation as the workshop sheet.
/// </summary>
public sealed record DetectedEcuProfile(
    Guid CustomerEcuId,
    string MelvarioId,
    Guid? EcuModelId,
    string? EcuModelName,
    string? EcuModelManufacturer,
    string? EcuModelProtocol,
    bool HasOriginalBin,
    string? Serial,
    byte? Discernment,
    ushort? Scc,
    /// <summary>The resolved identity's expected image length.</summary>
    int BinSizeBytes = 524288,
    /// <summary>The resolved identity's image-integrity treatment.</summary>
    int? ChecksumType = null,
    /// <summary>The Alnovex Key for the resolved model identity.</summary>
    string? AlnovexKeyHex = null)
{
    /// <summary>The serial as the workshop sheet shows it; "—" where a block could not report it.</summary>
    public string SerialDisplay => Serial ?? "—";

    /// <summary>The programmer's discernment (<c>4C</c>) as hex, or "—" where not reported.</summary>
    public string DiscernmentDisplay =>
        ReportedEcuIdentity.DiscernmentHexOf(Discernment) ?? "—";

    /// <summary>The programmer's system/chip code (<c>24</c>) as hex, or "—" where not reported.</summary>
    public string SccDisplay =>
        ReportedEcuIdentity.SccHexOf(Scc) ?? "—";
}

/// <summary>
/// The identity the ECU <i>itself</i> reported on its block-<c>0x0F</c> read, formatted in the workshop
/// sheet's identity notation. Each value is its own <i>nullable</i>: <c>null</c> marks a part the block
/// did not report, while a reported all-zero value is a real reading.
/// </summary>
public sealed record ReportedEcuIdentity(string? Serial, string? SccHex, string? DiscernmentHex)
{
    /// <summary>The formatted <c>24</c> (system/chip code), or null when the block did not report it.</summary>
    public static string? SccHexOf(ushort? scc) =>
        scc.HasValue ? EcuIdentityNotation.Format(scc.Value) : null;

    /// <summary>The formatted <c>4C</c> (discernment), or null when the block did not report it.</summary>
    public static string? DiscernmentHexOf(byte? disc) =>
        disc.HasValue ? EcuIdentityNotation.Format(disc.Value) : null;

    /// <summary>
    /// The report as the identity notation reads it, or null when nothing was reported at all (no serial
    /// and both parts absent) — distinct from "reported and all zero", which is a real identity.
    /// </summary>
    public static ReportedEcuIdentity? From(string? serial, byte? discernment, ushort? scc) =>
        serial is null && discernment is null && scc is null
            ? null
            : new ReportedEcuIdentity(serial, SccHexOf(scc), DiscernmentHexOf(discernment));
}
