/*
 * Carries what a write-ECU flow needs to start: the resolved ECU, an optional programmer device,
 * the tune choices, nominee and owner details, and callbacks that change the nomination, edit an
 * inline customer, confirm the ECU, or transfer ownership to the nominee.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// The trailing parameters default to null or false, so callers may leave out the ECU confirmation,
/// second-detect and owner-transfer callbacks.
/// </summary>
public sealed record WriteEcuLaunchRequest(
    ResolveEcuResponse Resolution,
    Guid? ProgrammerDeviceId,
    IReadOnlyList<TunePickerItemDto> Tunes,
    Guid? NomineeAccountId,
    string? InlineCustomerToken,
    string? AlnovexKeyHex,
    string? NomineeName,
    string? NomineeEmail,
    bool NomineeIsInline,
    bool ShowOwnerConfirmation,
    bool EcuOwnerIsOperator,
    bool CanOpenCustomBin,
    Func<OwnerNominationUpdate?> OnChangeNomination,
    Func<Task<OwnerNominationUpdate?>> OnEditInlineCustomer,
    Func<Task<bool>>? ConfirmWorkingEcuAsync = null,
    Func<IProgress<int>, CancellationToken, Task<SecondDetectResult>>? ConfirmSameEcuAsync = null,
    string? EcuOwnerName = null,
    string? EcuOwnerEmail = null,
    Guid? OperatorAccountId = null,
    bool AllowOwnerChange = false,
    Func<Task<EcuOwnerSnapshot?>>? TransferToNomineeAsync = null);
