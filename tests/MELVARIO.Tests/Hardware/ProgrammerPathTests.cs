/*
 * Runs DllEcuInterface against ProgrammerStandIn over a PseudoTerminalLink for probing, voltage,
 * detection and identification, then moves bulk writes, reads and verifies onto an in-memory
 * protocol by setting the static ProgrammerComms.Protocol. Because that protocol is static, each
 * test resets it on Dispose, and the class shares the Programmer collection so tests don't
 * overlap. The later tests build a TestDesktop on the hardware registrations, drive the USB
 * programmer's scan through its seams, and check voltage polling, the RC reset beside it, the LCD
 * text and the firmware update flow.
 */
using System.Text;
using DiagProtocol;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ecu.Programmer;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Shared.Enums;
using MELVARIO.Domain.Models;
using MELVARIO.Tests.Desktop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ProgrammerDevice;
using Xunit;

namespace MELVARIO.Tests.Hardware;

/// <summary>
/// The hardware path: DllEcuInterface over a serial port (a pseudo-terminal) to the programmer
/// stand-in and the ECU behind it. Bulk reads and writes go over the in-memory line, which the
/// serial port's per-frame latency would otherwise make minutes long.
/// </summary>
[Collection("Programmer")]
public class ProgrammerPathTests(ApiFixture api) : IClassFixture<ApiFixture>, IDisposable
{
    /// <summary>
    /// A configuration naming only the link's port, so each interface opens that pseudo-terminal.
    /// </summary>
    private static DllEcuInterface Interface(PseudoTerminalLink link) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Programmer:ComPortName"] = link.PortName }).Build(),
        NullLogger<DllEcuInterface>.Instance);

    /// <summary>Puts the programmer on the in-memory line, opened as DllEcuInterface opens the serial one.</summary>
    private static void Attach(ProgrammerStandIn device)
    {
        // Installed after the serial steps and again before each bulk step, so every bulk
        // operation starts on a newly opened line.
        var line = new UT_Protocol_Basic { phy = new MemoryPhy(device), dll = new UT_DLL_V2_3(), service = new UT_Service_32Bit() };
        line.service.SetAESKey(new byte[16]);
        line.Open("memory");
        ProgrammerComms.Protocol = line;
    }

    /// <summary>
    /// xUnit disposes the class after each test, so the static protocol goes back to the
    /// not-connected default and no test inherits another's line.
    /// </summary>
    public void Dispose() => ProgrammerComms.Protocol = new UT_Default();

    [Fact]
    public async Task A_512K_ecu_is_probed_detected_written_and_verified_through_the_programmer()
    {
        // 0x80000 bytes is 512K; the ECU starts with the first tune's image.
        var ecu = new EmulatedEcu(0x80000);
        api.Store.BinImage(api.Store.Tunes[0]).CopyTo(ecu.Image, 0);
        var device = new ProgrammerStandIn { Ecu = ecu, SupplyMillivolts = 12650 };
        using var link = new PseudoTerminalLink(device);
        using var dll = Interface(link);

        Assert.True(await dll.ProbeIsProgrammerAsync(link.PortName));
        Assert.Equal(12650, await dll.GetVoltageMillivoltsAsync());
        var detected = await dll.ReadForDetectionAsync();
        Assert.Equal("6CB8591A12", detected.ModelNumber);
        Assert.Equal(0x80000, detected.BinSizeBytes);

        var stage1 = api.Store.BinImage(api.Store.Tunes[1]);
        Attach(device);
        await dll.WriteBinAsync(stage1, new Progress<int>(), default);
        Assert.Equal(stage1, ecu.Image);
        Attach(device);
        await dll.VerifyBinAsync(stage1, null, null, default);
        // Flipping every bit of one byte must make verify fail and name the offset as six hex
        // digits.
        ecu.Image[0x12345] ^= 0xFF;
        var mismatch = await Assert.ThrowsAsync<EcuVerifyFailedException>(() => dll.VerifyBinAsync(stage1, null, null, default));
        Assert.Contains("0x012345", mismatch.Message);
    }

    [Fact]
    public async Task A_1280K_ecu_answers_after_the_512K_attempt_fails_and_is_written_and_read_back()
    {
        var tune = api.Store.Tunes[3];
        // 0x140000 bytes is 1280K, so detection has to move past its 512K attempt to find this
        // ECU.
        var ecu = new EmulatedEcu(0x140000);
        api.Store.BinImage(tune).CopyTo(ecu.Image, 0);
        var device = new ProgrammerStandIn { Ecu = ecu };
        using var link = new PseudoTerminalLink(device);
        using var dll = Interface(link);

        var detected = await dll.ReadForDetectionAsync();
        Assert.Equal("6ET8591A00", detected.ModelNumber);
        Assert.Equal(0x140000, detected.BinSizeBytes);

        var image = api.Store.BinImage(tune);
        // A byte past the first 1 MiB is changed so the write and read-back are checked over the
        // upper part of the image too.
        image[0x100000] = 0x5A;
        Attach(device);
        await dll.WriteBinAsync(image, new Progress<int>(), default);
        Assert.Equal(image, ecu.Image);
        Attach(device);
        Assert.Equal(image, await dll.ReadBinAsync(new Progress<int>()));
    }

    [Fact]
    public async Task A_programmer_with_no_ecu_on_the_line_reports_no_response_rather_than_a_failed_handshake()
    {
        using var link = new PseudoTerminalLink(new ProgrammerStandIn());
        using var dll = Interface(link);
        var detected = await dll.ReadForDetectionAsync();
        Assert.True(detected.NoResponse);
        Assert.Null(detected.ModelNumber);
        Assert.StartsWith("No supported ECU responded.", detected.Error);
    }

    [Fact]
    public async Task Identify_and_rc_reset_speak_to_the_ecu_and_an_unsupported_or_refused_reset_says_so()
    {
        var ecu = new EmulatedEcu(0x80000) { Scc = 36, Discernment = 0x4C, PartNumber = "6CB8591A12" };
        var device = new ProgrammerStandIn { Ecu = ecu };
        using var link = new PseudoTerminalLink(device);
        using var dll = Interface(link);
        Attach(device);

        var ident = await dll.GetEcuIdentAsync();
        Assert.Equal((ushort)36, ident.Scc);
        Assert.Equal((byte)0x4C, ident.Discernment);
        Assert.Equal("6CB8591A12", ident.PartNumber);

        var reset = new KlineRcResetService(dll, NullLogger<KlineRcResetService>.Instance);
        // Code 36 matches the ECU and resets it once; 99 is reported as not supported and 37 as
        // refused, and neither adds a reset.
        Assert.Equal(RcResetResult.Success, (await reset.PerformAsync(36)).Result);
        Assert.Equal(1, ecu.Resets);
        Assert.Equal(RcResetResult.NotSupported, (await reset.PerformAsync(99)).Result);
        Assert.Equal(RcResetResult.EcuRejected, (await reset.PerformAsync(37)).Result);
        Assert.Equal(1, ecu.Resets);
    }

    /// <summary>
    /// A desktop on the hardware branch of App's registrations, signed in as the dealer, whose USB
    /// programmer is found on the pseudo-terminal. The service's own start watches WMI device changes
    /// and its port lookup asks WMI, both Windows-only: the scan seams name the pseudo-terminal, and
    /// the probe starts at the device-change scan.
    /// </summary>
    private async Task<(TestDesktop, UsbProgrammerStatusService)> HardwareDesktopAsync(PseudoTerminalLink link)
    {
        // Both mock flags are turned off, so the container holds UsbProgrammerStatusService and
        // the constructor does not start it.
        var d = new TestDesktop(api, new() { ["Programmer:ComPortName"] = link.PortName,
            ["Features:UseMockProgrammer"] = "false", ["Features:UseMockEcu"] = "false" });
        var usb = (UsbProgrammerStatusService)d.Get<IProgrammerStatusService>();
        // The seams report one port with serial PROG-0001, list only the link, and skip persisting
        // the serial and the settle delay.
        usb.PortScanner = () => [new(link.PortName, "PROG-0001")];
        usb.ListSerialPorts = () => [link.PortName];
        usb.PersistRememberedSerial = _ => { };
        usb.DeviceSettleDelay = TimeSpan.Zero;
        // Reporting an arrival runs the scan and probe that the device watcher would otherwise
        // trigger.
        await usb.HandleDeviceChangeAsync(isArrival: true);
        await d.SignInAsync(ApiFixture.Dealer);
        return (d, usb);
    }

    [Fact]
    public async Task The_usb_programmer_reports_its_serial_firmware_and_supply_and_a_flat_supply_drops_vpp_and_readiness()
    {
        var device = new ProgrammerStandIn { SupplyMillivolts = 12600 };
        using var link = new PseudoTerminalLink(device);
        var (d, usb) = await HardwareDesktopAsync(link);
        await using var _ = d;
        var devices = d.Get<IDeviceService>();
        Assert.Equal(ProgrammerConnectionState.Connected, usb.ConnectionState);
        Assert.Equal("PROG-0001", usb.CpuSerial);
        // Firmware and readiness arrive asynchronously after the probe, so the test polls for up
        // to five seconds.
        Assert.True(SpinWait.SpinUntil(() => usb.FirmwareVersion == "V02.01.00" && devices.CurrentReadiness == DeviceReadiness.Ready, 5000));
        // 12600 mV is reported as 12.6 V; with that supply nothing has been written at the VPP
        // address yet.
        Assert.Equal(12.6m, usb.VoltageV);
        Assert.False(device.Memory.ContainsKey(ProgrammerStandIn.VppVA));

        // Dropping to 5000 mV must make the poll write zeros at the VPP address and mark the
        // device unready for voltage.
        device.SupplyMillivolts = 5000;
        Assert.True(SpinWait.SpinUntil(() => device.Memory.TryGetValue(ProgrammerStandIn.VppVA, out var vpp) && vpp.All(b => b == 0), 5000));
        Assert.True(SpinWait.SpinUntil(() => devices.CurrentUnreadyReason == DeviceUnreadyReason.VoltageOutOfRange, 3000));
    }

    [Fact]
    public async Task The_rc_reset_holds_the_programmer_line_while_the_voltage_poll_runs()
    {
        var ecu = new EmulatedEcu(0x80000) { Scc = 36 };
        using var link = new PseudoTerminalLink(new ProgrammerStandIn { Ecu = ecu });
        var (d, usb) = await HardwareDesktopAsync(link);
        await using var _ = d;
        Assert.True(SpinWait.SpinUntil(() => usb.VoltageV is not null, 5000));
        var polls = 0;
        // Each StatusChanged counts as a poll; resets keep running until three polls have
        // happened, so each reset shares the line with polling and must still succeed.
        usb.StatusChanged += (_, _) => polls++;
        var reset = d.Get<IRcResetService>();
        while (polls < 3)
            Assert.Equal(RcResetResult.Success, (await reset.PerformAsync(36)).Result);
    }

    [Fact]
    public void The_programmer_lcd_shows_detection_then_the_model_and_tune()
    {
        var device = new ProgrammerStandIn();
        Attach(device);
        var display = new ProgrammerDisplayService(new UCommsProgrammerDisplayWriter(), NullLogger<ProgrammerDisplayService>.Instance);
        // Reads a display line as ASCII with trailing NULs and spaces removed.
        string Line(uint va) => Encoding.ASCII.GetString(device.Memory[va]).TrimEnd('\0', ' ');

        display.OnDetectionStateChanged(EcuDetectionState.Detecting, null);
        Assert.Equal("DETECTING...", Line(ProgrammerStandIn.DisplayLine3VA));
        display.OnDetectionStateChanged(EcuDetectionState.KnownEcu, "6CB-8591A-12", "Stage 1");
        Assert.Equal("MODEL: 6CB-8591A-12", Line(ProgrammerStandIn.DisplayLine3VA));
        Assert.StartsWith("TUNE: Stage 1", Line(ProgrammerStandIn.DisplayLine3VA + 0x100));
    }

    [Fact]
    public async Task Firmware_update_is_checked_and_written_to_the_programmer_and_a_wrong_hash_is_refused_first()
    {
        var device = new ProgrammerStandIn();
        using var link = new PseudoTerminalLink(device);
        // The mock programmer stays on but the port name points at the link, and the ECU source is
        // switched to hardware below.
        await using var d = new TestDesktop(api, new() { ["Programmer:ComPortName"] = link.PortName });
        await d.SignInAsync(ApiFixture.Dealer);
        d.Get<IEcuSourceService>().Use(EcuSource.Hardware);
        var check = d.Get<IFirmwareCheckService>();

        var latest = await check.CheckAsync();
        Assert.Equal(FirmwareStatus.UpdateAvailable, latest.Status);
        // An update whose hash doesn't match is refused before any frame reaches the device.
        await Assert.ThrowsAsync<InvalidOperationException>(() => check.UpdateAsync(latest.FirmwareId!.Value, new string('0', 64)));
        Assert.Equal(0, device.FramesAnswered);

        // The full flow checks, writes and reports through FakeUi; afterwards the device runs PROG
        // and holds memory at or above the firmware cache address.
        await d.Get<IFirmwareUpdateFlow>().CheckAndOfferAsync();
        Assert.Equal("Programmer firmware updated successfully.", d.Ui.LastMessage);
        Assert.Equal("PROG", device.ApplicationName);
        Assert.Contains(device.Memory.Keys, va => va >= ProgrammerStandIn.FirmwareCacheVA);
    }
}
