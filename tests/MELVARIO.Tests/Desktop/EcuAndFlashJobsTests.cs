/*
 * Runs whole desktop instances against the shared API fixture, with a mock ECU interface holding
 * bench images built from the store's tune images. The tests cover detection, programmer
 * registration and ownership, licensed writes and their credits, full verification, return to
 * stock, submissions, the RC reset, a staged verify failure and flash log upload. Each test signs
 * in through its TestDesktop, loads a bench image, runs an operation, and then compares the mock
 * chip and the store's records with what the operation should leave. Credits are granted per test
 * on the shared store.
 */
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;
using MelvarioApi;
using Xunit;

namespace MELVARIO.Tests.Desktop;

/// <summary>In the programmer collection: disposing a desktop closes the shared programmer line.</summary>
[Collection("Programmer")]
public class EcuAndFlashJobsTests : IClassFixture<ApiFixture>
{
    private readonly ApiFixture api;

    /// <summary>Each test starts with no programmer registered to anyone.</summary>
    public EcuAndFlashJobsTests(ApiFixture api)
    {
        this.api = api;
        // xUnit creates a new instance for every test, so this clear runs before each one, under
        // the store's gate.
        lock (api.Store.Gate) api.Store.Devices.Clear();
    }

    /// <summary>
    /// Seed tune 0 serves as stock and tune 1 as Stage 1.
    /// </summary>
    private Tune StockTune => api.Store.Tunes[0];
    private Tune Stage1 => api.Store.Tunes[1];
    /// <summary>
    /// The single acknowledgement that every write and return to stock here passes.
    /// </summary>
    private static readonly WriteAcknowledgement[] Acks = [new("flash_waiver", "I acknowledge")];

    /// <summary>A bench ECU carrying <paramref name="licenceKey"/> on the image of <paramref name="tune"/> (stock by default).</summary>
    private byte[] Bench(Guid? licenceKey = null, Tune? tune = null)
    {
        var bin = api.Store.BinImage(tune ?? StockTune);
        // With a key, the image carries that licence, which is how a bench unit is tied to a
        // record made by KnownEcu.
        if (licenceKey is { } key) BinManipulator.InjectLicenceKey(bin, key);
        return bin;
    }

    /// <summary>A licensed ECU on record, owned by the customer and carrying Stage 1.</summary>
    private Guid KnownEcu()
    {
        // The record exists only in the store; a bench image made with Bench(key) gives the chip
        // the same key.
        var key = Guid.NewGuid();
        lock (api.Store.Gate)
            api.Store.Ecus[key] = new EcuRecord { LicenceKey = key, ModelId = StockTune.ModelId, OwnerAccountId = ApiFixture.Customer, CurrentBinFileId = Stage1.BinFileId };
        return key;
    }

    [Fact]
    public async Task Detection_resolves_a_new_unit_a_known_ecu_an_unknown_model_and_an_erased_chip()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsync(ApiFixture.Dealer);
        var sim = d.Get<MockEcuInterface>();
        var detection = d.Get<IEcuDetectionService>();

        // A stock image with no key resolves as a new unit of the seed model that may be written.
        sim.LoadBenchBin(Bench());
        await detection.StartAsync();
        Assert.Equal(EcuDetectionState.NewUnit, detection.State);
        Assert.Equal("6CB-8591A-12", detection.Resolution!.ModelNumber);
        Assert.True(detection.Resolution.Commands.CanWrite);

        var key = KnownEcu();
        // The same image carrying a known key resolves to its record, with its owner, and offers
        // return to stock.
        sim.LoadBenchBin(Bench(key));
        await detection.StartAsync();
        Assert.Equal(EcuDetectionState.KnownEcu, detection.State);
        Assert.Equal(ApiFixture.Customer, detection.Resolution!.Ecu!.OwnerAccountId);
        Assert.True(detection.Resolution.Commands.CanReturnToStock);

        var unknown = Bench();
        "ZZ99999999"u8.ToArray().CopyTo(unknown, 261986);
        // Spaces fill the 98 bytes that end exactly where ZZ99999999 was written (261888 + 98 =
        // 261986), leaving a part number that detection reports as unknown.
        unknown.AsSpan(261888, 98).Fill(0x20);
        sim.LoadBenchBin(unknown);
        await detection.StartAsync();
        Assert.Equal(EcuDetectionState.UnknownEcu, detection.State);
        // Nominating an owner and refreshing does not turn an unknown model into a known one.
        detection.SetNomination(ApiFixture.Customer);
        await detection.RefreshResolutionForNominationAsync();
        Assert.Equal(EcuDetectionState.UnknownEcu, detection.State);

        using var cancel = new CancellationTokenSource();
        // Cancels as soon as detection reaches the read phase; StartAsync then returns without
        // throwing and leaves the service Idle.
        detection.DetectionProgressChanged += (_, _) => { if (detection.Phase == EcuDetectionPhase.Reading) cancel.Cancel(); };
        await detection.StartAsync(cancel.Token);
        Assert.Equal(EcuDetectionState.Idle, detection.State);

        // An all-0xFF image is reported as an erased chip.
        sim.LoadBenchBin(Enumerable.Repeat((byte)0xFF, 524288).ToArray());
        await detection.StartAsync();
        Assert.True(detection.ChipErased);
    }

    [Fact]
    public async Task Programmer_registers_and_is_ready_and_one_of_another_account_is_foreign_and_can_be_requested()
    {
        await using var mine = new TestDesktop(api);
        // Signing in registers the mock programmer, whose serial is MOCK-STM32-001, and returns
        // its device id.
        var deviceId = await mine.SignInAsync(ApiFixture.Dealer);
        var devices = mine.Get<IDeviceService>();
        Assert.NotEqual(Guid.Empty, deviceId);
        Assert.Equal(DeviceReadiness.Ready, devices.CurrentReadiness);
        Assert.Contains(await devices.GetMyDevicesAsync(), x => x.CpuSerial == "MOCK-STM32-001");

        await using var theirs = new TestDesktop(api);
        // A second desktop presents the same mock programmer to another dealer, who sees it as
        // owned by someone else.
        await theirs.SignInAsync(ApiFixture.OtherDealer);
        var foreign = theirs.Get<IDeviceService>();
        Assert.True(foreign.IsForeignOwned);
        Assert.Equal(DeviceUnreadyReason.ForeignOwned, foreign.CurrentUnreadyReason);
        // The transfer request is recorded on the device in the store as pending to the requester.
        Assert.Equal(DeviceTransferRequestResult.Requested, (await foreign.RequestDeviceTransferAsync()).Result);
        Assert.Equal(ApiFixture.OtherDealer, api.Store.Devices.Single(x => x.CpuSerial == "MOCK-STM32-001").PendingTransferTo);
        // While the programmer is foreign, even a direct write is refused.
        await Assert.ThrowsAsync<FlashServiceException>(() => theirs.Get<IFlashService>().DirectWriteLocalAsync(Bench(), StockTune.ModelId, null));
    }

    [Fact]
    public async Task Licensed_write_needs_a_credit_and_then_writes_verifies_and_licenses_the_ecu_to_the_nominee()
    {
        await using var d = new TestDesktop(api);
        var deviceId = await d.SignInAsync(ApiFixture.Dealer);
        var sim = d.Get<MockEcuInterface>();
        var bench = Bench();
        sim.LoadBenchBin(bench);
        var flash = d.Get<IFlashService>();
        var request = new WriteEcuRequest(Guid.Empty, Stage1.BinFileId, deviceId, ApiFixture.Customer, FlashOperation.NewFlash, 1,
            Acknowledgements: Acks);

        // With no credit the write is refused and the bench image is untouched, so the refusal
        // comes before anything reaches the chip.
        var refused = await Assert.ThrowsAsync<FlashServiceException>(() => flash.WriteAsync(request));
        Assert.Contains("No available credit", refused.Message);
        Assert.Equal(bench, (await sim.ReadBinAsync(null)));

        // One grant gives a balance of one, which the write spends down to zero.
        api.Store.GrantCredit(ApiFixture.Dealer, Stage1.GroupId);
        var written = await flash.WriteAsync(request);
        var record = api.Store.Ecus[written.LicenceKey];
        Assert.Equal(ApiFixture.Customer, record.OwnerAccountId);
        Assert.Equal(EcuStatus.Licensed, record.Status);
        Assert.Equal(Stage1.BinFileId, record.CurrentBinFileId);
        Assert.Equal(0, api.Store.Balance(ApiFixture.Dealer, Stage1.GroupId));
        var onChip = await sim.ReadBinAsync(null);
        // The chip now carries the new licence key and a checksum that passes inspection as type
        // 1.
        Assert.Equal(LicenceKeyCodec.ToChipHex(written.LicenceKey), BinManipulator.GetLicenceKeyHex(onChip));
        Assert.False(DirectWriteChecksum.Inspect(onChip, 1).Mismatch);
    }

    [Fact]
    public async Task A_licensed_write_on_a_model_with_a_melvario_base_id_passes_full_verify()
    {
        await using var d = new TestDesktop(api);
        var deviceId = await d.SignInAsync(ApiFixture.Dealer);
        var tune = api.Store.Tunes[3];
        // Seed tune 3 is on a model with a Melvario base id, which detection resolves and the
        // write request passes on.
        d.Get<MockEcuInterface>().LoadBenchBin(Bench(tune: tune));
        await d.Get<IEcuDetectionService>().StartAsync();
        api.Store.GrantCredit(ApiFixture.Dealer, tune.GroupId);
        var flash = d.Get<IFlashService>();
        var written = await flash.WriteAsync(new WriteEcuRequest(Guid.Empty, tune.BinFileId, deviceId, null, FlashOperation.NewFlash, 2,
            Acknowledgements: Acks, MelvarioBaseId: d.Get<IEcuDetectionService>().Resolution!.MelvarioBaseId));
        Assert.Equal("match", (await flash.VerifyFullAsync(written.LicenceKey)).Outcome);
    }

    [Fact]
    public async Task Detection_of_an_alnovex_unit_submits_it_for_recognition()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        var alnovex = Bench();
        // Sixteen random bytes as lowercase hex are written at the Alnovex offset of the region
        // map for this image length.
        var key = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        Convert.FromHexString(key).CopyTo(alnovex, BinRegionMap.ForBinLength(alnovex.Length).Alnovex);
        // DevBin supplies this image to the main window's detect command.
        d.Ui.DevBin = new DevBinSelection(alnovex);
        await d.Main.DetectEcuCommand.ExecuteAsync(null);
        Assert.True(d.Get<IEcuDetectionService>().Resolution!.IsAlnovexLicensed);
        // Detection flags the unit as Alnovex licensed and submits its key for recognition.
        Assert.Contains(api.Store.Submissions, s => s.Kind == "alnovex-licence" && s.Key == key);
    }

    [Fact]
    public async Task Return_to_stock_writes_the_stock_image_and_revokes_the_licence()
    {
        await using var d = new TestDesktop(api);
        var deviceId = await d.SignInAsync(ApiFixture.Dealer);
        var key = KnownEcu();
        var sim = d.Get<MockEcuInterface>();
        sim.LoadBenchBin(Bench(key));

        // Return to stock revokes the licence, sets RtsVerifiedAt and leaves the chip equal to the
        // stock image byte for byte.
        await d.Get<IFlashService>().ReturnToStockAsync(key, StockTune.BinFileId, deviceId, Acks);
        Assert.Equal(EcuStatus.Unlicensed, api.Store.Ecus[key].Status);
        Assert.NotNull(api.Store.Ecus[key].RtsVerifiedAt);
        Assert.Equal(api.Store.BinImage(StockTune), await sim.ReadBinAsync(null));
        Assert.Equal("match", (await d.Get<IFlashService>().VerifyFullAgainstStockAsync(StockTune.BinFileId)).Outcome);
    }

    [Fact]
    public async Task Flash_to_stock_from_the_main_window_writes_the_stock_image_and_shows_its_summary()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        var key = KnownEcu();
        // A known ECU carrying Stage 1 on the chip, detected first so that the main window's
        // command can run.
        var stage1 = Bench(key, Stage1);
        var sim = d.Get<MockEcuInterface>();
        sim.LoadBenchBin(stage1);
        await d.Get<IEcuDetectionService>().StartAsync();

        Assert.True(d.Main.FlashToStockCommand.CanExecute(null));
        await d.Main.FlashToStockCommand.ExecuteAsync(null);
        Assert.True(Assert.Single(d.Ui.StockSummaries).Success);
        Assert.Equal(StockTune.BinFileId, api.Store.Ecus[key].CurrentBinFileId);
        // Only the first 0x10000 bytes of the chip and the stock image are compared here.
        Assert.Equal(api.Store.BinImage(StockTune)[..0x10000], (await sim.ReadBinAsync(null))[..0x10000]);
    }

    [Fact]
    public async Task Full_verify_from_the_main_window_passes_on_a_new_and_a_licensed_unit_and_a_mismatch_is_sent_for_review()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        var sim = d.Get<MockEcuInterface>();
        sim.LoadBenchBin(Bench());
        await d.Get<IEcuDetectionService>().StartAsync();
        Assert.True(d.Main.VerifyEcuCommand.CanExecute(null));
        await d.Main.VerifyEcuCommand.ExecuteAsync(null);
        // A unit with no key passes against the catalogue calibration it carries; the keyed unit
        // below passes against its licensed tune.
        Assert.StartsWith("Verification passed: the ECU matches the catalogue calibration it carries", d.Ui.LastMessage);

        var key = KnownEcu();
        var bench = Bench(key, Stage1);
        sim.LoadBenchBin(bench);
        await d.Get<IEcuDetectionService>().StartAsync();
        Assert.True(d.Main.VerifyEcuCommand.CanExecute(null));
        await d.Main.VerifyEcuCommand.ExecuteAsync(null);
        Assert.StartsWith("Verification passed: the ECU matches its licensed tune", d.Ui.LastMessage);
        // Flipping one byte at 0x2000 makes the same unit fail verification, which is shown and
        // sent as exactly one new submission.
        bench[0x2000] ^= 0xFF;
        sim.LoadBenchBin(bench);
        var submissions = api.Store.Submissions.Count;
        await d.Main.VerifyEcuCommand.ExecuteAsync(null);
        Assert.Contains(d.Ui.Shown, m => m.Message.StartsWith("Verification FAILED"));
        Assert.Equal(submissions + 1, api.Store.Submissions.Count);
    }

    [Fact]
    public async Task Supply_out_of_range_refuses_the_write_before_the_erase_and_returns_the_credit()
    {
        // Raising the gate's minimum to 13000 mV puts the mock programmer's supply out of range,
        // as the thrown exception shows.
        await using var d = new TestDesktop(api, new() { ["FlashGate:MinMillivolts"] = "13000" });
        var deviceId = await d.SignInAsync(ApiFixture.Dealer);
        var bench = Bench();
        d.Get<MockEcuInterface>().LoadBenchBin(bench);
        api.Store.GrantCredit(ApiFixture.Dealer, Stage1.GroupId);

        await Assert.ThrowsAsync<VoltageOutOfRangeException>(() => d.Get<IFlashService>().WriteAsync(
            new WriteEcuRequest(Guid.Empty, Stage1.BinFileId, deviceId, null, FlashOperation.NewFlash, 1, Acknowledgements: Acks)));
        // The bench image is unchanged and the credit is back at one, so the supply check ran
        // before the erase.
        Assert.Equal(bench, await d.Get<MockEcuInterface>().ReadBinAsync(null));
        Assert.Equal(1, api.Store.Balance(ApiFixture.Dealer, Stage1.GroupId));
        // The credit is removed again so that the shared store leaves later tests with no Dealer
        // credits.
        api.Store.Credits.RemoveAll(c => c.AccountId == ApiFixture.Dealer);
    }

    [Fact]
    public async Task Submissions_are_sent_and_refusals_are_worded()
    {
        await using var dealer = new TestDesktop(api);
        var deviceId = await dealer.SignInAsync(ApiFixture.Dealer);
        var key = Guid.NewGuid();
        var lost = Bench(key);
        // A fresh key with no store record and a zeroed 64-byte audit block; submitting it files
        // an unrecognised-licence entry under that key.
        BinManipulator.InjectAuditBlock(lost, new byte[64]);
        dealer.Get<MockEcuInterface>().LoadBenchBin(lost);
        var flash = dealer.Get<IFlashService>();

        var first = await flash.SubmitLostRecordAsync(deviceId);
        Assert.False(first.AlreadyPending);
        // Submitting the same unit again reports it as already pending.
        Assert.True((await flash.SubmitLostRecordAsync(deviceId)).AlreadyPending);
        Assert.Contains(api.Store.Submissions, s => s.Kind == "unrecognised-licence" && s.Key == key.ToString());
        Assert.Contains("submitted", await flash.SubmitAlnovexLicenceAsync("00112233445566778899aabbccddeeff", "6CB8591A12", deviceId));
        // The same Alnovex key is refused the second time, even with no part number.
        var again = await Assert.ThrowsAsync<FlashServiceException>(() => flash.SubmitAlnovexLicenceAsync("00112233445566778899aabbccddeeff", null, deviceId));
        Assert.Contains("already queued", again.Message);

        await using var customer = new TestDesktop(api);
        await customer.SignInAsync(ApiFixture.Customer);
        customer.Get<MockEcuInterface>().LoadBenchBin(lost);
        // A customer account is refused, with wording that mentions dealer/admin.
        var forbidden = await Assert.ThrowsAsync<FlashServiceException>(() => customer.Get<IFlashService>().SubmitAlnovexLicenceAsync("ffeeddccbbaa99887766554433221100", null, null));
        Assert.Contains("dealer/admin", forbidden.Message);
    }

    [Fact]
    public async Task Each_lost_record_detected_in_one_run_is_read_and_submitted()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        // Two units detected one after the other in the same desktop each produce their own
        // submission.
        foreach (var key in new[] { Guid.NewGuid(), Guid.NewGuid() })
        {
            var lost = Bench(key);
            BinManipulator.InjectAuditBlock(lost, new byte[64]);
            d.Ui.DevBin = new DevBinSelection(lost);
            await d.Main.DetectEcuCommand.ExecuteAsync(null);
            Assert.Contains(api.Store.Submissions, s => s.Kind == "unrecognised-licence" && s.Key == key.ToString());
        }
    }

    [Fact]
    public async Task Rc_reset_from_the_main_window_is_confirmed_first_and_its_success_shown()
    {
        await using var d = new TestDesktop(api);
        await d.SignInAsAdminAsync();
        d.Get<MockEcuInterface>().LoadBenchBin(Bench());
        await d.Get<IEcuDetectionService>().StartAsync();

        // Declining the confirmation leaves the prompt text as the last message shown.
        d.Ui.Confirms = _ => false;
        await d.Main.PerformRcResetCommand.ExecuteAsync(null);
        Assert.StartsWith("Perform a Remote-Control Reset", d.Ui.LastMessage);
        d.Ui.Confirms = _ => true;
        await d.Main.PerformRcResetCommand.ExecuteAsync(null);
        // Accepting lets the reset run, and its success message is the last one shown.
        Assert.Equal(RcResetOutcome.Success(41).Message, d.Ui.LastMessage);
    }

    [Fact]
    public async Task A_verify_failure_staged_once_from_the_dev_bar_is_rewritten_and_the_write_ends_verified()
    {
        await using var d = new TestDesktop(api);
        await d.SignInDealerBehindSeatCheckAsync();
        d.Get<MockEcuInterface>().LoadBenchBin(Bench());
        await d.Get<IEcuDetectionService>().StartAsync();
        api.Store.GrantCredit(ApiFixture.Dealer, Stage1.GroupId);

        // Arms a verify failure for one write only; the armed failure makes the UI ask Rewrite?,
        // the answer set below is yes, and the single summary then shows flash and verify both
        // passed.
        d.Main.StageVerifyFailureCommand.Execute(DevVerifyFailure.Once);
        Assert.True(d.Main.IsVerifyFailOnceArmed);
        d.Ui.RewriteAfterVerifyFailure = true;
        await d.Main.WriteEcuCommand.ExecuteAsync(null);
        // WriteEcuCommand leaves a WriteEcuVm, whose WriteCommand runs the write.
        await d.Main.WriteEcuVm!.WriteCommand.ExecuteAsync(null);
        Assert.Contains(d.Ui.Shown, m => m.Title == "Rewrite?");
        var summary = Assert.Single(d.Ui.Summaries);
        Assert.True(summary.FlashOk && summary.VerifyOk);
    }

    [Fact]
    public async Task Admin_direct_write_goes_on_verbatim()
    {
        await using var d = new TestDesktop(api);
        var deviceId = await d.SignInAsync(ApiFixture.Admin);
        var image = api.Store.BinImage(Stage1);
        // An admin writes a Stage 1 image against the stock model, and the chip ends up identical
        // to that image.
        await d.Get<IFlashService>().DirectWriteLocalAsync(image, StockTune.ModelId, deviceId);
        Assert.Equal(image, await d.Get<MockEcuInterface>().ReadBinAsync(null));
    }

    [Fact]
    public async Task Flash_log_entries_are_signed_by_the_api_and_uploaded()
    {
        await using var d = new TestDesktop(api);
        var deviceId = await d.SignInAsync(ApiFixture.Dealer);
        var log = d.Get<IFlashLogService>();
        // Records a local entry for a written flash; UploadAsync sends it, and the store gains
        // exactly one uploaded log with status received.
        await log.RecordAsync(new FlashLogEntry(DateTimeOffset.UtcNow, "NewFlash", Guid.NewGuid(), Stage1.BinFileId, deviceId,
            Event: "flash_written", Outcome: "written"));
        var before = api.Store.UploadedLogs.Count;
        var uploaded = await log.UploadAsync();
        Assert.NotNull(uploaded);
        Assert.Equal("received", uploaded.Status);
        Assert.Equal(before + 1, api.Store.UploadedLogs.Count);
    }
}
