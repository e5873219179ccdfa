/*
 * Holds the Write ECU screen's state and runs one write at a time. Initialize must be called
 * before any write: it stores the resolution, the nomination, the ECU's owner and the host's
 * callbacks, and fills Tunes. WriteAsync gathers the blocking problems, asks the operator to
 * confirm a working ECU, and collects consent (possibly transferring ownership first). It then
 * builds a WriteEcuRequest and, inside the progress UI, re-detects the ECU when asked to, before
 * calling IFlashService.WriteAsync. The outcome reaches the operator through prompts and a
 * summary, and reaches the host through the Action properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Domain.Services;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.ViewModels;

/// <summary>
/// The Write ECU screen: the detected model's tunes, the owner the write is for, the credit
/// balance, and the licensed write itself (consent through <see cref="IWriteFlowUi"/>, then
/// <see cref="IFlashService.WriteAsync"/>).
/// </summary>
public partial class WriteEcuViewModel : ObservableObject
{
    private readonly IFlashService _flash;
    private readonly IWriteFlowUi _ui;
    private readonly IUserPrompt _prompt;
    private readonly IWritePreflight? _preflight;

    /// <summary>
    /// Assigned only by Initialize, which must run before WriteAsync or CollectConsentAsync read
    /// it.
    /// </summary>
    private ResolveEcuResponse _resolution = null!;
    private Guid? _programmerDeviceId;
    private Guid? _nomineeAccountId;
    private string? _inlineCustomerToken;
    private string? _alnovexKeyHex;
    private bool _nomineeIsInline;
    private bool _showOwnerConfirmation;
    private Guid? _ecuOwnerAccountId;
    private Guid? _operatorAccountId;
    private bool _allowOwnerChange;
    /// <summary>
    /// The defaults return null, and UpdateNomination ignores null, so choosing to change or edit
    /// the owner before Initialize leaves the nomination as it was.
    /// </summary>
    private Func<OwnerNominationUpdate?> _onChangeNomination = () => null;
    private Func<Task<OwnerNominationUpdate?>> _onEditInlineCustomer = () => Task.FromResult<OwnerNominationUpdate?>(null);
    private Func<Task<bool>>? _confirmWorkingEcuAsync;
    /// <summary>
    /// The second detection. Its verdict decides whether the write runs and which message follows.
    /// </summary>
    private Func<IProgress<int>, CancellationToken, Task<SecondDetectResult>>? _confirmSameEcuAsync;
    private Func<Task<EcuOwnerSnapshot?>>? _transferToNomineeAsync;

    public WriteEcuViewModel(IFlashService flash, IWriteFlowUi ui, IUserPrompt prompt, IWritePreflight? preflight = null)
    {
        _flash = flash;
        _ui = ui;
        _prompt = prompt;
        _preflight = preflight;
    }

    public ObservableCollection<TunePickerItem> Tunes { get; } = new();

    /// <summary>
    /// Changing the tune re-evaluates the Write command and raises CostText.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    [NotifyPropertyChangedFor(nameof(CostText))]
    private TunePickerItem? _selectedTune;

    [ObservableProperty]
    private string _ecuModelText = "";

    [ObservableProperty]
    private string _ownerText = "";

    [ObservableProperty]
    private string _nomineeText = "Self";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool _isWriting;

    [ObservableProperty]
    private bool _canOpenCustomBin;

    /// <summary>The operator's credit balances, per licence group.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CostText))]
    private IReadOnlyList<CreditBalanceItem> _creditBalances = Array.Empty<CreditBalanceItem>();

    /// <summary>What the selected tune costs, and the balance of its group.</summary>
    public string CostText => SelectedTune is not { } tune ? ""
        : $"{tune.CostSummary} ({CreditBalances.FirstOrDefault(c => c.GroupName == tune.LicenceGroup)?.Available ?? 0} available in {tune.LicenceGroup})";

    public Action? OnNavigateBack { get; set; }
    public Action? OnEcuChangeDetected { get; set; }
    public Action<SecondDetectResult>? OnDetectedEcuReplaced { get; set; }
    /// <summary>
    /// Receives the written licence key on success, and null when the write failed or an
    /// unconfirmed write could not be recovered.
    /// </summary>
    public Action<Guid?>? OnFlashCompleted { get; set; }
    /// <summary>
    /// Receives the new owner's account after a transfer made during consent.
    /// </summary>
    public Action<Guid>? OnOwnerSettled { get; set; }

    public void Initialize(
        ResolveEcuResponse resolution,
        Guid? programmerDeviceId,
        IReadOnlyList<TunePickerItemDto> tunes,
        Guid? nomineeAccountId,
        string? inlineCustomerToken,
        string? alnovexKeyHex,
        string? nomineeName,
        string? nomineeEmail,
        bool nomineeIsInline,
        bool showOwnerConfirmation,
        bool ecuOwnerIsOperator,
        bool canOpenCustomBin,
        string? ecuOwnerName,
        string? ecuOwnerEmail,
        Func<OwnerNominationUpdate?> onChangeNomination,
        Func<Task<OwnerNominationUpdate?>> onEditInlineCustomer,
        Func<Task<bool>>? confirmWorkingEcuAsync,
        Func<IProgress<int>, CancellationToken, Task<SecondDetectResult>>? confirmSameEcuAsync,
        Guid? operatorAccountId,
        bool allowOwnerChange,
        Func<Task<EcuOwnerSnapshot?>>? transferToNomineeAsync)
    {
        _resolution = resolution;
        _programmerDeviceId = programmerDeviceId;
        _alnovexKeyHex = alnovexKeyHex;
        _showOwnerConfirmation = showOwnerConfirmation;
        _operatorAccountId = operatorAccountId;
        _allowOwnerChange = allowOwnerChange;
        _onChangeNomination = onChangeNomination;
        _onEditInlineCustomer = onEditInlineCustomer;
        _confirmWorkingEcuAsync = confirmWorkingEcuAsync;
        _confirmSameEcuAsync = confirmSameEcuAsync;
        _transferToNomineeAsync = transferToNomineeAsync;
        CanOpenCustomBin = canOpenCustomBin;
        EcuModelText = resolution.ModelNumber ?? "";
        // The operator counts as owner when no nominee is given or the nominee is the operator,
        // and then the nominee shows as "Self".
        UpdateNomination(new OwnerNominationUpdate(nomineeAccountId, nomineeName, nomineeEmail, inlineCustomerToken,
            nomineeIsInline, nomineeAccountId is null || nomineeAccountId == operatorAccountId));
        // With no ECU record, the owner id is null and the owner shows as "New unit".
        UpdateEcuOwner(ecuOwnerName, ecuOwnerEmail, ecuOwnerIsOperator, resolution.Ecu?.OwnerAccountId);

        // The licence groups already held by this ECU. A tune in one of them is marked covered,
        // which later selects Reflash over CrossFlash.
        var covered = resolution.Ecu?.LicencedGroups ?? [];
        Tunes.Clear();
        // Stock tunes are never offered.
        foreach (var t in tunes.Where(t => !t.IsStock))
            Tunes.Add(new TunePickerItem(t.BinFileId, t.DisplayName, t.LicenceGroupName, $"{t.LicenceGroupName} {t.VersionLabel}",
                t.VersionLabel, t.IsSupercharged, t.HpRating?.ToString() ?? "", t.FuelGrade, t.RpmLimit?.ToString(),
                Description: t.Description, VersionComments: t.VersionComments, IsCovered: covered.Contains(t.LicenceGroupName)));
        // Selects the first tune, or null when none are left, which keeps Write disabled.
        SelectedTune = Tunes.FirstOrDefault();
    }

    /// <summary>The owner the write is nominated for.</summary>
    public void UpdateNomination(OwnerNominationUpdate? update)
    {
        if (update is null) return;
        _nomineeAccountId = update.AccountId;
        _inlineCustomerToken = update.InlineToken;
        _nomineeIsInline = update.IsInline;
        // Shows "Name (Email)" unless the operator is the owner or no name was given.
        NomineeText = update.OwnerIsOperator || update.Name is null ? "Self" : $"{update.Name} ({update.Email})";
    }

    /// <summary>The ECU's recorded owner, after a transfer or refresh.</summary>
    public void UpdateEcuOwner(string? name, string? email, bool isOperator, Guid? ownerAccountId)
    {
        _ecuOwnerAccountId = ownerAccountId;
        OwnerText = ownerAccountId is null ? "New unit" : isOperator ? "You" : $"{name} ({email})";
    }

    /// <summary>The problems listed as one message.</summary>
    public static string FormatWriteProblems(IReadOnlyList<string> problems) =>
        "This write cannot go ahead:\n\n" + string.Join("\n", problems.Select(p => "• " + p));

    [RelayCommand]
    private void Back() => OnNavigateBack?.Invoke();

    /// <summary>
    /// Also false while a write runs, so the command cannot start a second write.
    /// </summary>
    private bool CanWrite() => SelectedTune is not null && !IsWriting;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task WriteAsync()
    {
        if (SelectedTune is not { } tune) return;
        var problems = new List<string>();
        // All problems are gathered and shown in one message. IsWriting is not yet set, so the
        // command stays available after the warning.
        if (_programmerDeviceId is null) problems.Add("Connect a registered programmer.");
        problems.AddRange(_preflight?.Problems() ?? []);
        if (problems.Count > 0)
        {
            _prompt.Inform(FormatWriteProblems(problems), "Cannot Write ECU", PromptSeverity.Warning);
            return;
        }

        // Set before the first await and cleared in the finally block, so every early return,
        // cancellation included, re-enables Write.
        IsWriting = true;
        try
        {
            // A declined confirmation, or consent that was cancelled, ends the write without any
            // message.
            if (_confirmWorkingEcuAsync is not null && !await _confirmWorkingEcuAsync()) return;
            if (await CollectConsentAsync(tune) is not { } acks) return;

            // No ECU record means NewFlash. Otherwise a covered tune means Reflash and an
            // uncovered one means CrossFlash.
            var firstFlash = _resolution.Ecu is null;
            var operation = firstFlash ? FlashOperation.NewFlash : tune.IsCovered ? FlashOperation.Reflash : FlashOperation.CrossFlash;
            // A new ECU sends Guid.Empty as the licence key. The programmer id is non-null here,
            // because the problem check returned when it was null.
            var request = new WriteEcuRequest(_resolution.Ecu?.LicenceKey ?? Guid.Empty, tune.BinFileId, _programmerDeviceId!.Value,
                _nomineeAccountId, operation, _resolution.ChecksumType, _inlineCustomerToken, null, _alnovexKeyHex,
                acks.Select(a => new WriteAcknowledgement(a.Type, a.Body)).ToList(), _resolution.MelvarioBaseId);

            SecondDetectResult? second = null;
            WriteEcuResponse? written = null;
            // RunWithProgress gives back the exception the body ended with, or null. When the
            // flash service reports a verify failure, it asks the operator whether to rewrite.
            var failure = await _ui.RunWithProgress(_resolution.BinSizeBytes, firstFlash, async (progress, ct) =>
            {
                if (_confirmSameEcuAsync is not null)
                {
                    // The second detection reports its progress through
                    // FlashProgress.ForPhase(progress, 0, 15).
                    second = await _confirmSameEcuAsync(FlashProgress.ForPhase(progress, 0, 15), ct);
                    // Any verdict other than Same skips the write, so written stays null.
                    if (second.Verdict != SecondDetectVerdict.Same) return;
                }
                written = await _flash.WriteAsync(request, progress, ct,
                    detail => Task.FromResult(_ui.ConfirmRewriteAfterVerifyFailure(detail)));
            });

            // These checks come before the failure handling. A changed ECU hands the new detection
            // to the host, while an unreadable one asks the host to detect again.
            if (second is { Verdict: SecondDetectVerdict.Changed })
            {
                _prompt.Inform("A different ECU is connected, so nothing was written.", "ECU Changed", PromptSeverity.Warning);
                OnDetectedEcuReplaced?.Invoke(second);
                return;
            }
            if (second is { Verdict: SecondDetectVerdict.Unreadable })
            {
                _prompt.Inform("The connected ECU could not be read before writing, so nothing was written.\n\nCheck the harness and run Detect ECU again.",
                    "Cannot Write ECU", PromptSeverity.Warning);
                OnEcuChangeDetected?.Invoke();
                return;
            }

            // The recovered response replaces written and the failure is cleared, so a recovered
            // write takes the success path below. An unrecovered one reports null to the host.
            if (failure is FlashConfirmFailedException unconfirmed)
            {
                written = await FlashOutcome.RecoverConfirmAsync(unconfirmed, _flash, _prompt);
                failure = null;
                if (written is null)
                {
                    OnFlashCompleted?.Invoke(null);
                    return;
                }
            }

            // The first case needs written, so a null failure with nothing written, like a
            // cancellation, ends silently.
            switch (failure)
            {
                case null when written is not null:
                    // The summary lists the ECU's existing groups plus the tune's group.
                    _ui.ShowSummary(new WriteFlowSummary(true, true, "The ECU was written and verified.", tune.DisplayName,
                        "Licensed", [.. _resolution.Ecu?.LicencedGroups ?? [], tune.LicenceGroup], "", false));
                    OnFlashCompleted?.Invoke(written.LicenceKey);
                    break;
                case OperationCanceledException:
                case null:
                    break;
                case FlashServiceException refused:
                    _prompt.Inform(refused.Message, "Cannot Write ECU", PromptSeverity.Warning);
                    break;
                default:
                    // The summary's first flag is false only for EcuWriteFailedException.
                    _ui.ShowSummary(new WriteFlowSummary(failure is not EcuWriteFailedException, false, failure.Message, tune.DisplayName,
                        "Not verified", [.. _resolution.Ecu?.LicencedGroups ?? []],
                        "Do not start the engine. The read-back has been sent to Talbetro for review.", false));
                    OnFlashCompleted?.Invoke(null);
                    break;
            }
        }
        finally
        {
            IsWriting = false;
        }
    }

    /// <summary>
    /// The write's consent, with the owner block when a dealer writes: returns the accepted
    /// acknowledgements, or null when the operator cancels.
    /// </summary>
    private async Task<List<(string Type, string Body)>?> CollectConsentAsync(TunePickerItem tune)
    {
        // The supercharged variant of the waivers is chosen when the ECU record is supercharged
        // and the tune is not.
        var items = WriteWaivers.StockWriteWaivers(_resolution.Ecu?.IsSupercharged == true && !tune.IsSupercharged)
            .Select(w => new WriteConsentItem(w.AckType, w.Title, w.Body)).ToList();
        // Accepted types persist across rounds of the loop, so changing the owner does not clear
        // items already accepted.
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            // Re-evaluated each round. A transfer applies only when owner changes are allowed, the
            // ECU has an owner, and the current nominee does not already own it.
            var transferring = _allowOwnerChange && _ecuOwnerAccountId is not null
                && !OwnershipMatch.NomineeOwnsUnit(_ecuOwnerAccountId, _nomineeAccountId, _nomineeIsInline, _operatorAccountId);
            // The owner block is shown only when owner confirmation was requested and an ECU
            // record exists.
            WriteConsentOwner? owner = !_showOwnerConfirmation || _resolution.Ecu is not { } ecu ? null
                : transferring ? OwnerBlocks.TransferThenWrite(NomineeText, null, _nomineeIsInline)
                : OwnerBlocks.ExistingUnit(ecu.OwnerName, ecu.OwnerEmail);
            var consent = _ui.ConfirmWriteConsent(new WriteConsentRequest(items, owner, accepted,
                transferring ? OwnerBlocks.TransferAndWriteLabel : OwnerBlocks.WriteLabel));
            foreach (var (type, _) in consent.Accepted) accepted.Add(type);
            switch (consent.Outcome)
            {
                case WriteConsentOutcome.Confirmed:
                    // The transfer runs after consent and before the write. If it yields null, the
                    // whole write is cancelled.
                    if (transferring && _transferToNomineeAsync is not null)
                    {
                        if (await _transferToNomineeAsync() is not { } settled) return null;
                        UpdateEcuOwner(settled.Name, settled.Email, settled.IsOperator, settled.AccountId);
                        OnOwnerSettled?.Invoke(settled.AccountId);
                    }
                    return consent.Accepted.ToList();
                case WriteConsentOutcome.ChangeOwner:
                    // After a change or edit of the owner, consent is asked again with the new
                    // nominee, which may switch the transfer on or off.
                    UpdateNomination(_onChangeNomination());
                    continue;
                case WriteConsentOutcome.EditOwner:
                    UpdateNomination(await _onEditInlineCustomer());
                    continue;
                // Any other outcome cancels the write.
                default:
                    return null;
            }
        }
    }
}
