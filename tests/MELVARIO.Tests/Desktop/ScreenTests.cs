/*
 * Screen view models are exercised end to end: each test may seed the fixture's in-memory store
 * under its lock, then start a TestDesktop and sign in. It then drives commands and checks results
 * through FakeUi records and the store. The class fixture is shared by all tests in the class, so
 * the constructor clears registered devices before each one.
 */
using System.Net.Http.Json;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.ReferenceData;
using MelvarioApi;
using Xunit;

namespace MELVARIO.Tests.Desktop;

/// <summary>The screens' view models as MainViewModel and DI create them, against the API stand-in
/// (in the programmer collection: disposing a desktop closes the shared programmer line).</summary>
[Collection("Programmer")]
public class ScreenTests : IClassFixture<ApiFixture>
{
    /// <summary>
    /// One ApiFixture instance serves every test here, so store data added by one test is still
    /// present for the next.
    /// </summary>
    private readonly ApiFixture api;

    /// <summary>Each test starts with no programmer registered to anyone.</summary>
    public ScreenTests(ApiFixture api)
    {
        this.api = api;
        // Gate is taken because the store is shared with the running API.
        lock (api.Store.Gate) api.Store.Devices.Clear();
    }

    /// <summary>
    /// The first tune in the store. Loading its bin image on the bench makes detection resolve its
    /// ECU model.
    /// </summary>
    private Tune StockTune => api.Store.Tunes[0];

    [Fact]
    public async Task Write_screen_offers_the_models_tunes_shows_credits_and_writes_the_chosen_tune()
    {
        await using var d = new TestDesktop(api);
        await d.SignInDealerBehindSeatCheckAsync();
        d.Get<MockEcuInterface>().LoadBenchBin(api.Store.BinImage(StockTune));
        await d.Get<IEcuDetectionService>().StartAsync();
        Assert.Contains("6CB-8591A-12", d.Main.DetectedEcuPanel.EngineAndModel);

        // One credit is granted in Tunes[1]'s group. RefreshCreditsCommand is started with Execute
        // and not awaited, so the test polls for up to 3000 ms until a balance of 1 appears.
        api.Store.GrantCredit(ApiFixture.Dealer, api.Store.Tunes[1].GroupId);
        d.Main.AccountPanel.RefreshCreditsCommand.Execute(null);
        Assert.True(SpinWait.SpinUntil(() => d.Main.AccountPanel.CreditBalances.Any(c => c.Available == 1), 3000));

        await d.Main.WriteEcuCommand.ExecuteAsync(null);
        var write = d.Main.WriteEcuVm!;
        // Both tunes of the detected model are listed, in this order.
        Assert.Equal(["Stage 1 Pump Gas", "Stage 2 Race"], write.Tunes.Select(t => t.DisplayName));
        Assert.Contains("1 available", write.CostText);
        await write.WriteCommand.ExecuteAsync(null);
        Assert.True(Assert.Single(d.Ui.Summaries).Success);
        // The write succeeded if some ECU in the store now carries Tunes[1]'s bin file.
        Assert.Contains(api.Store.Ecus.Values, e => e.CurrentBinFileId == api.Store.Tunes[1].BinFileId);
    }

    [Fact]
    public async Task A_write_without_a_programmer_lists_its_problems_and_writes_nothing()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsync(ApiFixture.Dealer);
        // Kept so the bench contents can be compared afterwards.
        var bench = api.Store.BinImage(StockTune);
        d.Get<MockEcuInterface>().LoadBenchBin(bench);
        await d.Get<IEcuDetectionService>().StartAsync();
        var resolution = d.Get<IEcuDetectionService>().Resolution!;
        // The tune list is fetched from the API directly because the view model is built by hand
        // here, with d.Ui serving as both of its UI seams.
        var tunes = await api.CreateClient("melvario-api").GetFromJsonAsync<List<TunePickerItemDto>>(
            $"api/v1/reference-data/ecu-models/{resolution.EcuModelId}/tunes");

        // The request carries no programmer, and its remaining optional values are null or false,
        // so the preflight has something to refuse.
        var write = WriteEcuLauncher.Initialise(new WriteEcuViewModel(d.Get<IFlashService>(), d.Ui, d.Ui, d.Get<IWritePreflight>()),
            new WriteEcuLaunchRequest(resolution, null, tunes!, null, null, null, null, null, false, false, false, false,
                () => null, () => Task.FromResult<OwnerNominationUpdate?>(null)));
        await write.WriteCommand.ExecuteAsync(null);
        Assert.StartsWith("This write cannot go ahead:", d.Ui.LastMessage);
        Assert.Contains("Connect a registered programmer.", d.Ui.LastMessage);
        // The bench still holds the original image, so nothing was flashed.
        Assert.Equal(bench, await d.Get<MockEcuInterface>().ReadBinAsync(null));
    }

    [Fact]
    public async Task My_ecus_lists_own_and_managed_rows_pages_searches_and_hands_transfer_out_to_the_main_window()
    {
        var owned = Guid.NewGuid();
        lock (api.Store.Gate)
        {
            // The dealer owns one ECU. The customer owns three more that the dealer worked on: two
            // of the stock tune's model and one of Tunes[3]'s model.
            api.Store.Ecus[owned] = new EcuRecord { LicenceKey = owned, ModelId = StockTune.ModelId, OwnerAccountId = ApiFixture.Dealer };
            foreach (var model in new[] { StockTune.ModelId, StockTune.ModelId, api.Store.Tunes[3].ModelId })
            {
                var key = Guid.NewGuid();
                api.Store.Ecus[key] = new EcuRecord { LicenceKey = key, ModelId = model, OwnerAccountId = ApiFixture.Customer };
                api.Store.Ecus[key].WorkedOnBy.Add(ApiFixture.Dealer);
            }
        }
        await using var d = new TestDesktop(api);
        await d.SignInAsync(ApiFixture.Dealer);
        // Reading d.Main makes the desktop create its MainViewModel before MyEcusViewModel is
        // resolved.
        _ = d.Main;
        var ecus = d.Get<MyEcusViewModel>();
        // Three managed rows at two per page give 2 rows on page 1 and 1 row on page 2.
        ecus.ManagedPageSize = 2;
        await ecus.LoadAsync(isDealer: true);

        Assert.Equal(owned, Assert.Single(ecus.SelfOwnedRows).LicenceKey);
        Assert.Equal(2, ecus.ManagedRows.Count);
        Assert.Equal("Page 1 of 2 · 3 total", ecus.ManagedPageLabel);
        await ecus.ManagedNextCommand.ExecuteAsync(null);
        Assert.Single(ecus.ManagedRows);
        // The search leaves only the row whose model is 6ET-8591A-00.
        ecus.ManagedSearch = "6ET";
        await ecus.SearchManagedCommand.ExecuteAsync(null);
        Assert.Equal("6ET-8591A-00", Assert.Single(ecus.ManagedRows).EcuModel);

        // FakeUi's TransferOut answers with this outcome, and its message is expected as the last
        // thing shown.
        d.Ui.TransferOutResult = new TransferOutOutcome("Transfer complete.", false);
        ecus.SelectedSelfRow = ecus.SelfOwnedRows[0];
        ecus.TransferOutCommand.Execute(null);
        Assert.Equal("Transfer complete.", d.Ui.LastMessage);
    }

    [Fact]
    public async Task Send_service_email_in_my_ecus_is_confirmed_first_and_sent_for_the_managed_row()
    {
        var key = Guid.NewGuid();
        lock (api.Store.Gate)
        {
            api.Store.Ecus[key] = new EcuRecord { LicenceKey = key, ModelId = StockTune.ModelId, OwnerAccountId = ApiFixture.Customer };
            api.Store.Ecus[key].WorkedOnBy.Add(ApiFixture.Dealer);
        }
        await using var d = new TestDesktop(api);
        await d.SignInAsync(ApiFixture.Dealer);
        _ = d.Main;
        var ecus = d.Get<MyEcusViewModel>();
        await ecus.LoadAsync(isDealer: true);
        ecus.SelectedManagedRow = ecus.ManagedRows.First(r => r.LicenceKey == key);

        // Declined first: no service email may reach the store. Accepted next: one must.
        d.Ui.Confirms = _ => false;
        await ecus.SendServiceEmailCommand.ExecuteAsync(null);
        Assert.DoesNotContain(key, api.Store.ServiceEmails);
        d.Ui.Confirms = _ => true;
        await ecus.SendServiceEmailCommand.ExecuteAsync(null);
        Assert.Contains(key, api.Store.ServiceEmails);
        Assert.Equal("Service email sent to the owner.", ecus.CommandHint);
    }

    [Fact]
    public async Task My_devices_lists_the_programmer_and_its_firmware_check_offers_the_release()
    {
        await using var d = new TestDesktop(api);
        // Signs in as admin. The one mock programmer, MOCK-STM32-001, is expected as a single
        // connected row.
        await d.SignInAsync(ApiFixture.Admin);
        var devices = d.Get<MyDevicesViewModel>();
        await devices.LoadAsync();
        var row = Assert.Single(devices.Devices);
        Assert.Equal("MOCK-STM32-001", row.CpuSerial);
        Assert.True(row.IsConnected);

        // Declining the update still leaves the offer text as the last message shown.
        d.Ui.Confirms = _ => false;
        await devices.CheckFirmwareUpdateCommand.ExecuteAsync(null);
        Assert.Contains("A programmer firmware update is available", d.Ui.LastMessage);
    }

    [Fact]
    public async Task Check_for_updates_offers_the_newer_version_the_api_names()
    {
        // The config entry points the update check at the API's latest-version endpoint. The offer
        // is then declined.
        await using var d = new TestDesktop(api, new() { ["Updates:LatestVersionUrl"] = api.BaseAddress + "api/v1/desktop/latest-version" });
        d.Ui.Confirms = _ => false;
        await d.Main.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.StartsWith("A newer version is available: 1.1.0", d.Ui.LastMessage);
    }

    [Fact]
    public async Task Supported_ecus_filters_narrow_the_rows()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsync(ApiFixture.Customer);
        var supported = d.Get<SupportedEcusViewModel>();
        await supported.LoadAsync();
        Assert.Equal(2, supported.FilteredRows.Count);
        // No supported row has the engine "VX 1.0", so filtering empties the list.
        supported.FilterEngine = "VX 1.0";
        await supported.FetchAsync();
        Assert.Empty(supported.FilteredRows);
    }
}
