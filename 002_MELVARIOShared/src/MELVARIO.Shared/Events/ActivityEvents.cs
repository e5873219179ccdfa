/*
 * Holds every activity event type string as a const field of a public nested static class, and
 * builds two things from those fields: a grouped, sorted catalogue, and a split between the types
 * the server writes and the types that still have no producer. On the first read of AllGrouped,
 * _grouped reflects over the nested classes and caches the result. All flattens that cached result
 * and sorts it again on each call. ActivityEventEmission removes its NotYetEmitted set from All to
 * give Emitted. A const added to any nested class joins the catalogue and Emitted with no other
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MELVARIO.Shared.Events;

/// <summary>
/// The only place the set of activity event type strings exists. Producers and
/// readers reference these constants rather than repeating the strings. Grouped
/// by domain area, one nested class per group; the grouped list is read from the
/// nested classes by reflection. Flat string constants keep the stored format
/// unchanged: there is no separate enum to serialise or migrate.
/// </summary>
public static class ActivityEvents
{
    /// <summary>
    /// One domain area and the event types it declares.
    /// </summary>
    public sealed record EventGroup(string Label, IReadOnlyList<string> Events);

    /// <summary>
    /// Every group with at least one event, ordered by label.
    /// </summary>
    public static IReadOnlyList<EventGroup> AllGrouped => _grouped.Value;

    /// <summary>
    /// Every declared event type, ordered.
    /// </summary>
    public static IReadOnlyList<string> All =>
        AllGrouped
            .SelectMany(g => g.Events)
            .OrderBy(v => v, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// An event type as a display label: first letter upper-cased, underscores as spaces.
    /// </summary>
    public static string Describe(string eventType) =>
        string.IsNullOrEmpty(eventType)
            ? eventType
            : char.ToUpperInvariant(eventType[0]) + eventType.Substring(1).Replace('_', ' ');

    /// <summary>
    /// Splits a PascalCase class name into words by putting a space before every upper-case letter
    /// except the first. "EcuDetection" becomes "Ecu Detection" and "ClientInstall" becomes "Client
    /// Install", while "Acknowledgement" stays whole. A run of capitals gets a space before each
    /// one, so an acronym written in capitals would come apart letter by letter.
    /// </summary>
    private static string Humanise(string typeName) =>
        string.Concat(typeName.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

    /// <summary>
    /// Lazy runs the reflection once, on first access, and every later read shares that result.
    /// Only const string fields pass the filter (IsLiteral and not IsInitOnly), so a static
    /// readonly string in a group would be left out. GetRawConstantValue returns the value compiled
    /// into the const. Groups with no string constants are dropped. Groups are ordered by their
    /// humanised label, not by declaration order, and events are sorted ordinally within each
    /// group.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EventGroup>> _grouped = new(() =>
        typeof(ActivityEvents)
            .GetNestedTypes(BindingFlags.Public | BindingFlags.Static)
            .Select(t => new EventGroup(
                Humanise(t.Name),
                t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                    .Where(f => f is { IsLiteral: true, IsInitOnly: false } && f.FieldType == typeof(string))
                    .Select(f => (string)f.GetRawConstantValue()!)
                    .OrderBy(v => v, StringComparer.Ordinal)
                    .ToArray()))
            .Where(g => g.Events.Count > 0)
            .OrderBy(g => g.Label, StringComparer.Ordinal)
            .ToArray());

    /// <summary>
    /// Each public nested static class is one group. Its class name becomes the label through
    /// Humanise, so renaming a class changes the label callers see, while the stored strings stay
    /// the same. All does not remove repeats, so a string declared in two groups would appear
    /// twice.
    /// </summary>
    public static class Acknowledgement
    {
        public const string WaiverSigned = "waiver_signed";
        public const string ScEngineWaiverAcknowledged = "sc_engine_waiver_acknowledged";
        public const string ScRemovalWaiverAcknowledged = "sc_removal_waiver_acknowledged";
        public const string EcuModelMismatchAcknowledged = "ecu_model_mismatch_acknowledged";
        public const string CrossGroupFlashAcknowledged = "cross_group_flash_acknowledged";
        public const string RtsAcknowledged = "rts_acknowledged";
        public const string EcuTransferAcknowledged = "ecu_transfer_acknowledged";
    }

    /// <summary>
    /// Group membership comes only from where a const is declared, not from its prefix.
    /// admin_programmer_transfer_completed sits in Hardware, not here.
    /// </summary>
    public static class Admin
    {
        public const string OverridePerformed = "admin_override_performed";
        public const string RtsCompleted = "admin_rts_completed";
        public const string RolePromoted = "admin_role_promoted";
        public const string EcuTransferApproved = "admin_ecu_transfer_approved";
        public const string EcuTransferCompleted = "admin_ecu_transfer_completed";
        public const string SignedIn = "admin_signed_in";
        public const string FieldCorrected = "admin_field_corrected";
        public const string DirectWrite = "admin_direct_write";
        public const string ConfigUpdated = "admin_config_updated";
        public const string RecoveryImageDownloaded = "admin_recovery_image_downloaded";
    }

    /// <summary>
    /// Most strings here carry an account_ prefix, but email_verified and
    /// customer_flash_notification_sent sit in the same group. Nothing checks the prefix against
    /// the group.
    /// </summary>
    public static class Auth
    {
        public const string AccountCreated = "account_created";
        public const string AccountSelfRegistered = "account_self_registered";
        public const string AccountActivated = "account_activated";
        public const string AccountLogin = "account_login";
        public const string AccountLoginFailed = "account_login_failed";
        public const string AccountLogout = "account_logout";
        public const string AccountRoleChanged = "account_role_changed";
        public const string AccountDeactivated = "account_deactivated";
        public const string AccountReactivated = "account_reactivated";
        public const string PersonalDataExported = "account_personal_data_exported";
        public const string PersonalDataErased = "account_personal_data_erased";
        public const string EmailVerified = "email_verified";
        public const string CustomerFlashNotificationSent = "customer_flash_notification_sent";
    }

    public static class BinFile
    {
        public const string Released = "bin_file_released";
        public const string Superseded = "bin_file_superseded";
        public const string Deprecated = "bin_file_deprecated";
        public const string StatusChanged = "bin_file_status_changed";
    }

    public static class Caps
    {
        public const string CapExceededOwned = "cap_exceeded_owned";
        public const string CapOverrideSet = "cap_override_set";
        public const string CapOverrideRemoved = "cap_override_removed";
    }

    public static class ClientInstall
    {
        public const string Registered = "client_install_registered";
        public const string Revoked = "client_install_revoked";
    }

    public static class Credit
    {
        public const string Applied = "credit_applied";
        public const string Consumed = "credit_consumed";
        public const string Returned = "credit_returned";
        public const string Revoked = "credit_revoked";
    }

    /// <summary>
    /// Only FullVerify from this group counts as work on a unit in ManagedEcuWorkEvents. The other
    /// four are listed there as not counted.
    /// </summary>
    public static class EcuDetection
    {
        public const string DetectionStarted = "ecu_detection_started";
        public const string Detected = "ecu_detected";
        public const string DetectionFailed = "ecu_detection_failed";
        public const string ManualProtocolUsed = "ecu_manual_protocol_used";
        public const string FullVerify = "ecu_full_verify";
    }

    /// <summary>
    /// The label becomes "Ecu Row", while the stored strings use the plain ecu_ prefix shared with
    /// other groups.
    /// </summary>
    public static class EcuRow
    {
        public const string Created = "ecu_created";
        public const string Revoked = "ecu_revoked";
        public const string Reconstructed = "ecu_reconstructed";
    }

    public static class EcuTransfer
    {
        public const string Requested = "ecu_transfer_requested";
        public const string Approved = "ecu_transfer_approved";
        public const string Completed = "ecu_transfer_completed";
        public const string Rejected = "ecu_transfer_rejected";
        public const string Cancelled = "ecu_transfer_cancelled";
    }

    public static class Firmware
    {
        public const string Published = "firmware_published";
        public const string RolledBack = "firmware_rolled_back";
        public const string Withdrawn = "firmware_withdrawn";
    }

    /// <summary>
    /// AuditBlockSigned and BinDownloaded have no flash_ prefix but belong to this group.
    /// ManagedEcuWorkEvents reads every constant of this class by name, so adding one here makes it
    /// a work candidate there.
    /// </summary>
    public static class Flash
    {
        public const string Started = "flash_started";
        public const string Written = "flash_written";
        public const string ToStockWritten = "flash_to_stock_written";
        public const string Verified = "flash_verified";
        public const string Failed = "flash_failed";
        public const string AbortedLowVoltage = "flash_aborted_low_voltage";
        public const string AbortedHighVoltage = "flash_aborted_high_voltage";
        public const string AbortedUser = "flash_aborted_user";
        public const string VerificationFailed = "flash_verification_failed";
        public const string RetryAttempted = "flash_retry_attempted";
        public const string ConfirmFailed = "flash_confirm_failed";
        public const string AuditBlockSigned = "audit_block_signed";
        public const string BinDownloaded = "bin_downloaded";
    }

    public static class FlashLog
    {
        public const string Uploaded = "flash_log_uploaded";
        public const string Reviewed = "flash_log_reviewed";
        public const string Flagged = "flash_log_flagged";
        public const string Assigned = "flash_log_assigned";
        public const string Unassigned = "flash_log_unassigned";
    }

    /// <summary>
    /// HardwareDisconnectedDuringOp is the only type from this group that ManagedEcuWorkEvents adds
    /// to its candidates, and it adds it singly.
    /// </summary>
    public static class Hardware
    {
        public const string ProgrammerRegistered = "programmer_registered";
        public const string ProgrammerTransferRequested = "programmer_transfer_requested";
        public const string ProgrammerTransferApproved = "programmer_transfer_approved";
        public const string ProgrammerTransferRejected = "programmer_transfer_rejected";
        public const string ProgrammerTransferCompleted = "programmer_transfer_completed";
        public const string AdminProgrammerTransferCompleted = "admin_programmer_transfer_completed";
        public const string ProgrammerFirmwareUpdated = "programmer_firmware_updated";
        public const string ProgrammerDisabled = "programmer_disabled";
        public const string ProgrammerEnabled = "programmer_enabled";
        public const string HardwareDisconnectedDuringOp = "hardware_disconnected_during_op";
    }

    public static class Rts
    {
        public const string Started = "rts_started";
        public const string Completed = "rts_completed";
        public const string Verified = "rts_verified";
        public const string VerificationFailed = "rts_verification_failed";
    }

    /// <summary>
    /// Every constant here is a candidate in ManagedEcuWorkEvents; only Created counts as work
    /// there.
    /// </summary>
    public static class Submission
    {
        public const string Created = "submission_created";
        public const string Promoted = "submission_promoted";
        public const string Reconciled = "submission_reconciled";
        public const string Rejected = "submission_rejected";
        public const string InReview = "submission_in_review";
        public const string Assigned = "submission_assigned";
        public const string Unassigned = "submission_unassigned";
    }
}

/// <summary>
/// Which declared event types the server writes. An event type declared in
/// <see cref="ActivityEvents"/> with no producer yet is listed in
/// <see cref="NotYetEmitted"/>; it leaves that set once a producer writes it.
/// </summary>
public static class ActivityEventEmission
{
    /// <summary>
    /// Every declared event type that is not in <see cref="NotYetEmitted"/>.
    /// </summary>
    public static IReadOnlyList<string> Emitted
    {
        // Recomputed on every read: it calls All, which flattens and sorts again, then filters.
        // The result keeps All's ordinal order.
        get
        {
            // The lookup uses the set's ordinal comparer, so an entry removes a type only when it
            // matches exactly, case included.
            return [.. from e in ActivityEvents.All
                       where !NotYetEmitted.Contains(e)
                       select e];
        }
    }

    /// <summary>
    /// Entries are written as string literals, not as ActivityEvents constants, so each one takes
    /// effect only when it equals a declared string exactly. An entry that matches nothing has no
    /// effect on Emitted. For example, "account_login" equals Auth.AccountLogin, so that type is
    /// left out of Emitted, while "account_created" stays in.
    /// </summary>
    public static readonly IReadOnlySet<string> NotYetEmitted = new HashSet<string>(StringComparer.Ordinal)
    {
        // --- ACCOUNT LIFECYCLE ---
        "account_login",
        "account_login_failed",
        "account_logout",
        "email_verified",

        // --- ECU DETECTION ---
        "ecu_detection_started",
        "ecu_manual_protocol_used",

        // --- RTS VERIFICATION ---
        "rts_verified",
        "rts_verification_failed",

        // --- ECU TRANSFER + ADMIN OVERRIDES ---
        "ecu_transfer_approved",
        "admin_ecu_transfer_approved",
        "admin_rts_completed",
        "programmer_transfer_completed",
        "admin_signed_in",
        "admin_override_performed",
    };
}
