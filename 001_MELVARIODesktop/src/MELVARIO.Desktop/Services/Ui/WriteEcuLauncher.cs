/*
 * Builds a write-ECU view model. Create resolves one from the service provider and passes it to
 * Initialise. Initialise copies the launch request's fields into the view model's Initialize call
 * and returns the same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using MELVARIO.Desktop.ViewModels;

namespace MELVARIO.Desktop.Services.Ui;

/// <summary>The real launcher: a DI-resolved <see cref="WriteEcuViewModel"/> fed from the request.
/// <see cref="Initialise"/> feeds an instance the caller built itself.</summary>
public sealed class WriteEcuLauncher : IWriteEcuLauncher
{
    private readonly IServiceProvider _sp;
    public WriteEcuLauncher(IServiceProvider sp) => _sp = sp;

    /// <summary>
    /// GetRequiredService throws if WriteEcuViewModel is not registered.
    /// </summary>
    public WriteEcuViewModel Create(WriteEcuLaunchRequest r) =>
        Initialise(_sp.GetRequiredService<WriteEcuViewModel>(), r);

    public static WriteEcuViewModel Initialise(WriteEcuViewModel vm, WriteEcuLaunchRequest r)
    {
        // The arguments are positional, so their order must match the Initialize parameters. A
        // mismatch would silently swap values of the same type, such as the nominee name and
        // email.
        vm.Initialize(
            r.Resolution, r.ProgrammerDeviceId, r.Tunes,
            r.NomineeAccountId, r.InlineCustomerToken, r.AlnovexKeyHex,
            r.NomineeName, r.NomineeEmail, r.NomineeIsInline,
            r.ShowOwnerConfirmation,
            r.EcuOwnerIsOperator,
            r.CanOpenCustomBin,
            r.EcuOwnerName,
            r.EcuOwnerEmail,
            r.OnChangeNomination,
            r.OnEditInlineCustomer,
            r.ConfirmWorkingEcuAsync,
            r.ConfirmSameEcuAsync,
            r.OperatorAccountId,
            r.AllowOwnerChange,
            r.TransferToNomineeAsync);
        // The instance passed in is returned, so the caller keeps its own reference.
        return vm;
    }
}
