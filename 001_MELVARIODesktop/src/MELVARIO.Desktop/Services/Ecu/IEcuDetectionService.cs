using MELVARIO.Domain.Interfaces;
using MELVARIO.Shared.Dtos.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// What a completed second independent read said: the verdict against the staged identity, the part
/// number, the key the module reported, the read itself and, where available, the part-level ident.
/// </summary>
public sealed record SecondDetectResult(
    SecondDetectVerdict Verdict,
    string? PartNumber,
    string? LicenceKeyHex,
    EcuDetectionRead? Read = null,
    EcuIdentInfo? Ident = null);

/// <summary>The identity check reported beside the login gate verdict. <paramref name="Expected"/> is
/// the reference; <paramref name="Actual"/> is what the session observed.</summary>
public sealed record EcuIdentityCheck(
    EcuIdentityVerdict Verdict,
    string? Expected = null,
    string? Actual = null);

/// <summary>
/// Detection owns its state machine: on open it polls for a connected programmer; once one appears it
/// identifies the chip, shows the serial / 0x24 / 0x4C / model match for the tech to confirm, and on
/// confirm advances to <see cref="EcuDetectionState.Detected"/> with the session-ready
/// <see cref="DetectedEcu"/>.
/// </summary>
public interface IEcuDetectionService
{
    /// <summary>
    /// State and Resolution are what App pushes to the programmer display on every StateChanged, so
    /// both have to hold their new values by the time the event is raised.
    /// </summary>
    EcuDetectionState State { get; }

    /// <summary>
    /// The members below that have bodies are default implementations: an implementer that leaves
    /// them out reports the module unreadable, no working ECU, null identities, no erase and the
    /// Starting phase.
    /// </summary>
    DetectedEcuProfile? DetectedEcu { get; }

    /// <summary>The backend's resolution for the entered license key (null until resolved, or when
    /// resolution was skipped).</summary>
    MELVARIO.Shared.Dtos.Ecu.ResolveEcuResponse? Resolution { get; }

    /// <summary>A plain-language reason for <see cref="EcuDetectionState.Error"/>.</summary>
    string? ErrorMessage { get; }

    /// <summary>The model-number string the ECU reported when it is not in the registry, present only
    /// together with <see cref="EcuDetectionState.UnknownModel"/>.</summary>
    string? UnknownModelNumber { get; }

    /// <summary>Progress of the detection sequence, 0-100 within the active attempt.</summary>
    int DetectionProgress { get; }
    /// <summary>
    /// Progress has its own event and is not announced through StateChanged; the 0-100 range
    /// restarts with each attempt.
    /// </summary>
    event EventHandler? DetectionProgressChanged;

    /// <summary>Raised whenever State, DetectedEcu, or ErrorMessage changes.</summary>
    event EventHandler? StateChanged;

    /// <summary>Begin polling for the programmer.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Re-resolve <paramref name="licenceKey"/> against the backend.</summary>
    Task RefreshResolutionAsync(Guid licenceKey, CancellationToken ct = default);

    /// <summary>Second independent read: returns the verdict against the staged identity. The default
    /// reports the module as unreadable.</summary>
    Task<SecondDetectResult> ConfirmSameEcuAsync(CancellationToken ct = default) =>
        Task.FromResult(new SecondDetectResult(SecondDetectVerdict.Unreadable, null, null));

    /// <summary>The second independent read with a progress reporter. The default ignores the reporter.</summary>
    Task<SecondDetectResult> ConfirmSameEcuAsync(IProgress<int>? progress, CancellationToken ct = default)
        => ConfirmSameEcuAsync(ct);

    /// <summary>Verify the working module against what this session staged. This verdict only reports,
    /// never gates. The default reports that there is no working ECU.</summary>
    Task<EcuIdentityCheck> VerifyWorkingEcuAsync(CancellationToken ct = default) =>
        Task.FromResult(new EcuIdentityCheck(EcuIdentityVerdict.NoWorkingEcu));

    /// <summary>The identity the ECU itself reported on its block-<c>0x0F</c> read, or null before any
    /// ECU read this connection.</summary>
    ReportedEcuIdentity? ReportedIdentity => null;

    /// <summary>The login key the ECU reported, as formatted hex, or null before any read this
    /// connection.</summary>
    string? DetectedLicenceKeyHex => null;

    /// <summary>The audit block recorded this connection, as formatted hex, or null before it was
    /// recorded.</summary>
    string? DetectedAuditBlockHex => null;

    /// <summary>Whether a completed programming action this connection erased the chip.</summary>
    bool ChipErased => false;

    /// <summary>The model part decoded from the ECU's own report, or null before any such read this
    /// connection.</summary>
    string? DetectedPartNumber => null;

    /// <summary>The detection-page phase driving the guidance state icons.</summary>
    EcuDetectionPhase Phase => EcuDetectionPhase.Starting;

    /// <summary>Start from a read that has already completed. The default starts a fresh detection.</summary>
    Task StartFromReadAsync(SecondDetectResult? second, CancellationToken ct = default) =>
        StartAsync(ct);

    /// <summary>The nominee account named for the original ECU (null = the shipping address applies).
    /// The default does nothing.</summary>
    void SetNomination(Guid? nomineeAccountId) { }

    /// <summary>Whether the nominated destination is inline. The default does nothing.</summary>
    void SetNomineeIsInline(bool isInline) { }

    /// <summary>Refresh the displayed resolution for the current nomination. The default does nothing.</summary>
    Task RefreshResolutionForNominationAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Reset to the idle state and stop the transport.</summary>
    void Reset();
}
