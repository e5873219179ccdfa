/*
 * Drives the dialog view models against the shared API fixture, whose clients act as the Dealer by
 * default. It covers nomination, transfer in and out, the direct-write bin list and identification
 * of an unknown ECU. ECU records go straight into the fixture's store, and the tests read the
 * store afterwards to see what a dialog changed.
 */
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.ViewModels;
using MelvarioApi;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVARIO.Tests.Desktop;

/// <summary>The dialogs' view models against the API stand-in, as the dealer.</summary>
public class DialogTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Records a new ECU for the given owner on the first seed tune's model and returns its licence
    /// key.
    /// </summary>
    private Guid Ecu(Guid owner)
    {
        var key = Guid.NewGuid();
        // Locked on the store's gate because the host serves requests from other threads against
        // the same store.
        lock (api.Store.Gate)
            api.Store.Ecus[key] = new EcuRecord { LicenceKey = key, ModelId = api.Store.Tunes[0].ModelId, OwnerAccountId = owner };
        return key;
    }

    [Fact]
    public async Task Nomination_of_self_an_existing_account_or_a_new_customer()
    {
        var self = new NominationDialogViewModel(api) { Mode = NominationMode.Self };
        await self.ConfirmCommand.ExecuteAsync(null);
        // Self mode confirms to the fixture's signed-in account, the Dealer.
        Assert.Equal(ApiFixture.Dealer, self.Result!.AccountId);

        var existing = new NominationDialogViewModel(api) { Mode = NominationMode.Existing, LookupEmail = "customer@melvario.test" };
        await existing.LookupCommand.ExecuteAsync(null);
        existing.LookupEmail = "nobody@melvario.test";
        // The email is changed after a successful lookup, and confirming then gives no result.
        await existing.ConfirmCommand.ExecuteAsync(null);
        Assert.Null(existing.Result);
        await existing.LookupCommand.ExecuteAsync(null);
        Assert.Equal("No MELVARIO account found with that email address.", existing.LookupError);
        Assert.False(existing.CanConfirm);
        existing.LookupEmail = "customer@melvario.test";
        await existing.LookupCommand.ExecuteAsync(null);
        await existing.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(ApiFixture.Customer, existing.Result!.AccountId);

        var inline = new NominationDialogViewModel(api) { Mode = NominationMode.Inline, InlineFirstName = "Nell", InlineEmail = "nell@" };
        // A malformed email is flagged as soon as it is set, before any command runs.
        Assert.NotNull(inline.InlineEmailError);
        Assert.False(inline.CanConfirm);
        inline.InlineEmail = "customer@melvario.test";
        await inline.ConfirmCommand.ExecuteAsync(null);
        // An email that already has an account is refused at confirmation.
        Assert.StartsWith("This email address already exists.", inline.ConfirmError);
        inline.InlineEmail = "nell@melvario.test";
        await inline.ConfirmCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(inline.Result!.InlineCustomerToken));
    }

    [Fact]
    public async Task Transfer_in_completes_for_a_managed_unit_and_goes_to_review_otherwise()
    {
        var managed = Ecu(ApiFixture.Customer);
        // A unit owned by the seeded customer is transferred at once, and its owner in the store
        // becomes the Dealer.
        var pull = new TransferInDialogViewModel(api, null, "", managed);
        await pull.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Transfer In complete — you now own this ECU.", pull.ResultMessage);
        Assert.Equal(ApiFixture.Dealer, api.Store.Ecus[managed].OwnerAccountId);

        var foreign = Ecu(ApiFixture.OtherDealer);
        // A unit owned by another dealer only goes for approval, and its owner in the store stays
        // unchanged.
        var review = new TransferInDialogViewModel(api, null, "", foreign);
        await review.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("The transfer was sent to Talbetro for approval.", review.ResultMessage);
        Assert.Equal(ApiFixture.OtherDealer, api.Store.Ecus[foreign].OwnerAccountId);

        var bad = new TransferInDialogViewModel(api, null, "") { LicenceKey = "not-a-key" };
        await bad.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Licence Key must be a valid GUID.", bad.Error);
    }

    [Fact]
    public async Task Transfer_out_to_an_account_looked_up_or_created_on_the_spot()
    {
        var key = Ecu(ApiFixture.Dealer);
        var known = new TransferOutDialogViewModel(api, key, "6CB-8591A-12", "FX SVHO 1.8") { Email = "customer@melvario.test" };
        await known.LookupCommand.ExecuteAsync(null);
        Assert.Equal("Cara Customer", known.LookedUpName);
        await known.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Transfer complete — Cara Customer now owns this ECU.", known.ResultMessage);
        Assert.False(known.IsPendingReview);

        var second = Ecu(ApiFixture.Dealer);
        // An email with no account offers to create one; the created account then becomes the
        // ECU's owner.
        var created = new TransferOutDialogViewModel(api, second, "6CB-8591A-12", "FX SVHO 1.8") { Email = "new.rider@melvario.test" };
        await created.LookupCommand.ExecuteAsync(null);
        Assert.True(created.ShowCreateNew);
        created.NewFirstName = "Rita";
        await created.CreateCustomerCommand.ExecuteAsync(null);
        await created.ConfirmCommand.ExecuteAsync(null);
        Assert.Contains("A new account was created for them", created.ResultMessage);
        Assert.Equal("new.rider@melvario.test", api.Store.Accounts.First(a => a.Id == api.Store.Ecus[second].OwnerAccountId).Email);
    }

    /// <summary>Answers the requests <paramref name="late"/> picks half a second late.</summary>
    private sealed class Late(HttpMessageHandler inner, Func<HttpRequestMessage, bool> late) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The delay honours the request's token, so a cancelled request stops waiting.
            if (late(request)) await Task.Delay(500, ct);
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Direct_write_dialog_lists_the_bins_of_the_model_chosen_last()
    {
        var first = api.Store.Tunes[0].ModelId;
        var last = api.Store.Tunes[3].ModelId;
        // Wrap puts Late in front of the melvario-api clients, delaying by 500 ms the requests
        // whose path holds the first model's id; with Wrap set, the fixture also adds no account
        // header to those clients.
        api.Wrap = inner => new Late(inner, r => r.RequestUri!.AbsolutePath.Contains(first.ToString()));
        // The fixture is shared by the whole class, so Wrap is cleared in finally for the other
        // tests.
        try
        {
            var vm = new DirectWriteDialogViewModel(new EcuService(api, NullLogger<EcuService>.Instance), null, null, null);
            // Waits up to five seconds for the model list to load.
            Assert.True(SpinWait.SpinUntil(() => !vm.IsLoading && vm.EcuModels.Count > 0, 5000));
            vm.SelectedEcuModel = vm.EcuModels.Single(m => m.EcuModelId == first);
            // The second selection follows at once, while the first model's bins are still
            // delayed.
            vm.SelectedEcuModel = vm.EcuModels.Single(m => m.EcuModelId == last);
            // This wait is longer than the 500 ms delay, so the late answer for the first model
            // has arrived before the checks.
            await Task.Delay(1500);
            Assert.False(vm.IsLoading);
            // The list shows the last model's bins, so the late answer did not replace them.
            Assert.Equal(api.Store.Tunes.Where(t => t.ModelId == last).Select(t => t.BinFileId), vm.AvailableBins.Select(b => b.BinFileId));
        }
        finally { api.Wrap = null; }
    }

    [Fact]
    public void Identify_unknown_ecu_narrows_by_manufacturer_and_engine_and_confirms_only_with_a_model()
    {
        var vm = new IdentifyUnknownEcuDialogViewModel(new EcuService(api, NullLogger<EcuService>.Instance), "6CB0000000");
        Assert.True(SpinWait.SpinUntil(() => vm.NotLoading, 5000));
        // Before any filter is chosen, the list holds one model.
        Assert.Equal("6CB-8591A-12", Assert.Single(vm.EcuModels).ModelNumber);
        vm.SelectedManufacturer = vm.Manufacturers.Last();
        vm.SelectedEngine = vm.Engines.Single(e => e.Name == "VX 1.0");
        // Picking the last manufacturer and the VX 1.0 engine turns on ShowAllFamilies and narrows
        // the list to a different model.
        Assert.True(vm.ShowAllFamilies);
        Assert.Equal("6ET-8591A-00", Assert.Single(vm.EcuModels).ModelNumber);
        // Confirm stays disabled until a model is selected.
        Assert.False(vm.ConfirmCommand.CanExecute(null));

        var closed = false;
        vm.CloseAction = ok => closed = ok;
        vm.SelectedModel = vm.EcuModels[0];
        vm.ConfirmCommand.Execute(null);
        // Confirming calls CloseAction with true, and keeps the chosen model id and the part
        // number given at construction.
        Assert.True(closed);
        Assert.Equal(vm.EcuModels[0].EcuModelId, vm.SuggestedEcuModelId);
        Assert.Equal("6CB0000000", vm.SubmittedPartNumber);
    }
}
