/*
 * Sorts the event types of four groups (EcuDetection, Flash, Rts and Submission), plus the
 * hardware disconnect during an operation, into those that put an ECU on the managed list of the
 * dealer who worked it and those that do not. Each type that does not count carries a reason.
 * CandidateEvents reads the four groups' constants by reflection, using the class names in
 * GroupNames, then appends the one Hardware type. Counted and NotCounted are written by hand. As
 * written, each of the thirty candidates appears in exactly one of them: nine counted and
 * twenty-one not counted. PendingEmit is drawn from NotCounted reasons that carry the marker,
 * which today is only rts_verification_failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MELVARIO.Shared.Events;

/// <summary>
/// Which event types count as work on an ECU, putting the unit on the list of the
/// dealer who did it, and why the others do not.
/// </summary>
public static class ManagedEcuWorkEvents
{
    /// <summary>
    /// Marks a <see cref="NotCounted"/> reason whose event should count once it is emitted.
    /// </summary>
    public const string PendingEmitMarker = "⏳";

    /// <summary>
    /// The not-counted event types whose reason carries <see cref="PendingEmitMarker"/>, ordered.
    /// </summary>
    public static IReadOnlyList<string> PendingEmit =>
    [
        .. NotCounted
            .Where(kv => kv.Value.Contains(PendingEmitMarker, StringComparison.Ordinal))
            .Select(kv => kv.Key)
            .OrderBy(e => e, StringComparer.Ordinal)
    ];

    /// <summary>
    /// Every event type of the work groups, plus a hardware disconnect during an operation.
    /// </summary>
    public static IReadOnlyList<string> CandidateEvents =>
    [
        .. GroupNames.SelectMany(n =>
            typeof(ActivityEvents).GetNestedType(n)!
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f is { IsLiteral: true, IsInitOnly: false } && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue()!)),
        ActivityEvents.Hardware.HardwareDisconnectedDuringOp
    ];

    /// <summary>
    /// A hand-kept list in no particular order. A const newly added to one of the four groups shows
    /// up in CandidateEvents but stays out of both this list and NotCounted until it is placed in
    /// one. The disconnect type counts, although the rest of Hardware is not considered at all.
    /// </summary>
    public static readonly IReadOnlyList<string> Counted =
    [
        ActivityEvents.Flash.Verified,
        ActivityEvents.EcuDetection.FullVerify,
        ActivityEvents.Rts.Completed,
        ActivityEvents.Submission.Created,
        ActivityEvents.Flash.Written,
        ActivityEvents.Flash.ToStockWritten,
        ActivityEvents.Flash.Failed,
        ActivityEvents.Flash.VerificationFailed,
        ActivityEvents.Hardware.HardwareDisconnectedDuringOp
    ];

    /// <summary>
    /// Maps each type that does not count to the reason shown for it, compared ordinally.
    /// Indexer-style initialisers overwrite a repeated key instead of throwing, so a duplicate
    /// entry keeps only its last reason. Putting the marker anywhere in a reason moves that type
    /// into PendingEmit, as with Rts.VerificationFailed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotCounted =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ActivityEvents.EcuDetection.DetectionStarted] = "a detection attempt is not work — the operator is looking at a unit, not changing it",
            [ActivityEvents.EcuDetection.Detected] = "a bare detection is not work; counting it would claim every ECU an operator ever plugged in",
            [ActivityEvents.EcuDetection.DetectionFailed] = "nothing was read and nothing changed",
            [ActivityEvents.EcuDetection.ManualProtocolUsed] = "a protocol choice during detection is still detection",
            [ActivityEvents.Flash.Started] = "an attempt — nothing has reached the chip yet, and the outcome events below say what happened",
            [ActivityEvents.Flash.RetryAttempted] = "a retry inside an operation whose outcome is logged separately; counting it would attribute the unit on the strength of a step that may still fail",
            [ActivityEvents.Flash.BinDownloaded] = "the tune's bytes were downloaded for a write; nothing has reached the chip yet",
            [ActivityEvents.Flash.AuditBlockSigned] = "the server armed a write; the write may never happen",
            [ActivityEvents.Flash.AbortedLowVoltage] = "an abort happens before the erase, so the image on the chip is untouched",
            [ActivityEvents.Flash.AbortedHighVoltage] = "as above — refused before anything was written",
            [ActivityEvents.Flash.ConfirmFailed] = "it follows the write it reports on, and that write's flash_written already counts, so the unit is on the list of the dealer who wrote it",
            [ActivityEvents.Flash.AbortedUser] = "the operator stopped it before the point of no return, so the unit still holds the image it arrived with (D-145 makes a post-erase cancel unobservable)",
            [ActivityEvents.Rts.Started] = "an attempt; rts_completed is the outcome that counts",
            [ActivityEvents.Rts.Verified] = "redundant — a verified RTS is followed by rts_completed, which already counts",
            [ActivityEvents.Rts.VerificationFailed] = "⏳ SHOULD COUNT once emitted: stock was written and failed to verify, so the unit changed",
            [ActivityEvents.Submission.Promoted] = "Talbetro-side workflow on a submission the dealer already made",
            [ActivityEvents.Submission.Reconciled] = "Talbetro-side workflow — the dealer's work was submission_created",
            [ActivityEvents.Submission.Rejected] = "Talbetro-side workflow — a rejection is not the dealer touching the unit again",
            [ActivityEvents.Submission.InReview] = "Talbetro-side workflow — a queue state, not work on the ECU",
            [ActivityEvents.Submission.Assigned] = "Talbetro-side workflow — which admin holds the review says nothing about the unit, and counting it would move the ECU onto an admin's Managed list, off the dealer who worked it",
            [ActivityEvents.Submission.Unassigned] = "as above — releasing a claim is a queue action"
        };

    /// <summary>
    /// nameof ties these names to the nested classes, so renaming a class updates them.
    /// CandidateEvents looks each one up with GetNestedType and the null-forgiving operator; a name
    /// that finds no public nested class would make that lookup return null, and the chained call
    /// would then throw.
    /// </summary>
    private static readonly string[] GroupNames =
    [
        nameof(ActivityEvents.EcuDetection),
        nameof(ActivityEvents.Flash),
        nameof(ActivityEvents.Rts),
        nameof(ActivityEvents.Submission)
    ];
}
