/*
 * Builds a dependency-injection container of the desktop services so tests can resolve real view
 * models and services against the API fixture's base address. Settings passed in are layered over
 * defaults that turn on the mock ECU, mock programmer and mock sign-in, so a test can switch flags
 * to reach the hardware registrations. Every UI seam resolves to the one FakeUi instance, and the
 * file paths set here lie under a fresh temporary folder. With the mock programmer, the
 * constructor starts it and waits briefly for it to connect; disposal cancels that start and then
 * disposes the container.
 */
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Bridge;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Domain.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MELVARIO.Tests.Desktop;

/// <summary>
/// The desktop's services wired as App.xaml.cs wires them for a Development run (mock sign-in,
/// mock programmer, simulated ECU), against the API stand-in, with the UI seams answered by
/// <see cref="FakeUi"/>.
/// </summary>
internal sealed class TestDesktop : IAsyncDisposable
{
    /// <summary>
    /// Cancelled in DisposeAsync to end the programmer's StartAsync run begun in the constructor;
    /// it is only handed out when the mock programmer is chosen.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public ServiceProvider Services { get; }
    public FakeUi Ui { get; } = new();
    /// <summary>
    /// A new temporary directory for each instance; the bench image, the debug bundles and every
    /// flash-log directory are placed under it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("melvario-test").FullName;

    public TestDesktop(ApiFixture api, Dictionary<string, string?>? settings = null, IAuthService? provider = null)
    {
        // The second in-memory source is added later, so its keys override these defaults; passing
        // Features:UseMockProgrammer as "false", for example, selects the USB programmer branch
        // below.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Features:UseMockEcu"] = "true",
            ["Features:UseMockProgrammer"] = "true",
            ["Features:UseMockAuth"] = "true",
            ["MockEcu:BenchPath"] = Path.Combine(Folder, "bench-ecu.bin"),
            ["LoopbackBridge:Port"] = "0",
        }).AddInMemoryCollection(settings ?? []).Build();

        var s = new ServiceCollection();
        s.AddSingleton<IConfiguration>(config);
        // An open generic registration: every ILogger<T> resolves to NullLogger<T>, so log output
        // is dropped.
        s.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        s.AddSingleton<IInstallIdentityService, InstallIdentityService>();
        s.AddSingleton<MockAuthService>();
        // SignInAsync casts this back to HandedSessionAuthService and its Inner to
        // MockAuthService, so that method only works when no provider was passed.
        s.AddSingleton<IAuthService>(sp => new HandedSessionAuthService(provider ?? sp.GetRequiredService<MockAuthService>()));
        s.AddSingleton<PortalPresence>();
        s.AddSingleton<IBridgeHost, DesktopBridgeHost>();
        s.AddTransient<AuthHttpHandler>();
        s.AddTransient<CorrelationIdHandler>();
        s.AddSingleton<IEcuFlashStateService, EcuFlashStateService>();
        s.AddSingleton<ISessionGuard, SessionGuard>();
        // Read from the merged configuration, so it decides both the programmer registrations and
        // whether the constructor starts the programmer.
        var useMockProgrammer = config.GetValue<bool>("Features:UseMockProgrammer");
        // Only the starting source comes from the flag; tests can switch it later through Use, as
        // the firmware test does.
        s.AddSingleton<IEcuSourceService>(_ => new EcuSourceService(config.GetValue<bool>("Features:UseMockEcu") ? EcuSource.Simulated : EcuSource.Hardware));
        s.AddSingleton<MockEcuInterface>();
        s.AddSingleton<DllEcuInterface>();
        s.AddSingleton<IEcuInterface>(sp => new SwitchingEcuInterface(sp.GetRequiredService<IEcuSourceService>(),
            sp.GetRequiredService<DllEcuInterface>(), sp.GetRequiredService<MockEcuInterface>()));
        // Resolves to the same MockEcuInterface singleton the switch holds, so a test driving the
        // simulator changes what the switch reads in simulated mode.
        s.AddSingleton<IDevEcuSimulator>(sp => sp.GetRequiredService<MockEcuInterface>());
        s.AddSingleton<MockRcResetService>();
        s.AddSingleton<KlineRcResetService>();
        s.AddSingleton<IRcResetService>(sp => new SwitchingRcResetService(sp.GetRequiredService<IEcuSourceService>(),
            sp.GetRequiredService<KlineRcResetService>(), sp.GetRequiredService<MockRcResetService>()));
        if (useMockProgrammer)
        {
            s.AddSingleton<IProgrammerStatusService, MockProgrammerStatusService>();
            s.AddSingleton<IProgrammerDisplayWriter, NullProgrammerDisplayWriter>();
        }
        else
        {
            s.AddSingleton<IProgrammerStatusService, UsbProgrammerStatusService>();
            s.AddSingleton<IProgrammerDisplayWriter, UCommsProgrammerDisplayWriter>();
        }
        s.AddSingleton<ProgrammerDisplayService>();
        // Forwards to the ProgrammerDisplayService singleton, so both service types share one
        // instance and its state.
        s.AddSingleton<IProgrammerDisplay>(sp => sp.GetRequiredService<ProgrammerDisplayService>());
        // Get returns null when there is no FlashGate section, so the options fall back to their
        // defaults.
        s.AddSingleton(config.GetSection("FlashGate").Get<VoltageGateOptions>() ?? new VoltageGateOptions());
        // Handlers run in the order added: CorrelationIdHandler wraps AuthHttpHandler; the
        // anonymous client below carries the correlation handler only.
        s.AddHttpClient("melvario-api", c => c.BaseAddress = api.BaseAddress)
            .AddHttpMessageHandler<CorrelationIdHandler>()
            .AddHttpMessageHandler<AuthHttpHandler>();
        s.AddHttpClient("melvario-api-anonymous", c => c.BaseAddress = api.BaseAddress)
            .AddHttpMessageHandler<CorrelationIdHandler>();
        s.AddSingleton<IModelScanConfigService, ModelScanConfigService>();
        s.AddSingleton<IEcuModelProtocolCatalogue, EcuModelProtocolCatalogue>();
        s.AddSingleton<IEcuDetectionService, EcuDetectionService>();
        s.AddSingleton<HardwareDisconnectMonitor>();
        s.AddSingleton<IFirmwareCheckService, FirmwareCheckService>();
        s.AddSingleton<IFirmwareUpdateFlow, FirmwareUpdateFlow>();
        s.AddSingleton<IEcuService, EcuService>();
        s.AddSingleton<IOwnershipTransferService, OwnershipTransferService>();
        // The voltage is read through a delegate, so IDeviceService is resolved only when a check
        // runs and each check sees the current LiveVoltage.
        s.AddSingleton<IWritePreflight>(sp => new WritePreflight(() => sp.GetRequiredService<IDeviceService>().LiveVoltage,
            sp.GetRequiredService<VoltageGateOptions>()));
        s.AddSingleton<IFlashService, FlashService>();
        s.AddSingleton<IDebugLogBundler>(sp => new DebugLogBundler(NullLogger<DebugLogBundler>.Instance, Path.Combine(Folder, "debug")));
        s.AddSingleton<ILogEncryptor>(_ => new LogEncryptor());
        s.AddSingleton<IFlashLogService>(sp => new FlashLogService(sp.GetRequiredService<IHttpClientFactory>(),
            NullLogger<FlashLogService>.Instance, Path.Combine(Folder, "flash-logs"), sp.GetRequiredService<IDebugLogBundler>(),
            sp.GetRequiredService<ILogEncryptor>(), legacyDirectory: Path.Combine(Folder, "legacy"), preMoveDirectory: Path.Combine(Folder, "premove")));
        s.AddSingleton<IDeviceService, DeviceService>();
        s.AddSingleton<MyEcusViewModel>();
        s.AddSingleton<MyDevicesViewModel>();
        s.AddSingleton<SupportedEcusViewModel>();
        // The same FakeUi instance is registered under each UI seam, so one object records what
        // every flow shows or asks.
        s.AddSingleton<IUiDispatcher>(Ui);
        s.AddSingleton<IUserPrompt>(Ui);
        s.AddSingleton<IStockWriteUi>(Ui);
        s.AddSingleton<INominationUi>(Ui);
        s.AddSingleton<IWriteEcuLauncher, WriteEcuLauncher>();
        s.AddSingleton<IWriteFlowUi>(Ui);
        s.AddSingleton<IFirmwareUpdateUi>(Ui);
        s.AddSingleton<IMainDialogs>(Ui);
        s.AddSingleton<MainViewModel>();
        // Transient: each resolution gives a new write view model, while MainViewModel is one
        // shared instance.
        s.AddTransient<WriteEcuViewModel>();
        Services = s.BuildServiceProvider();

        // The USB one's start watches Windows device changes: a test drives its scan through the service's seams.
        if (!useMockProgrammer) return;
        // StartAsync runs on the thread pool under _stop; the wait gives up after 2000 ms without
        // throwing, so a slow connect leaves the desktop built but not yet Connected.
        var programmer = Services.GetRequiredService<IProgrammerStatusService>();
        _ = Task.Run(() => programmer.StartAsync(_stop.Token));
        SpinWait.SpinUntil(() => programmer.ConnectionState == ProgrammerConnectionState.Connected, 2000);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Signs the mock sign-in in as the account (behind the seat check) and registers the programmer.</summary>
    public async Task<Guid> SignInAsync(Guid accountId)
    {
        var auth = (MockAuthService)((HandedSessionAuthService)Get<IAuthService>()).Inner;
        auth.SetSignedInAccount(new AuthUser(accountId.ToString(), "Test", "test@melvario.test"));
        var devices = Get<IDeviceService>();
        devices.SetSignedIn(true);
        // Reconciling after SetSignedIn(true) registers the programmer; the result is Guid.Empty
        // when no programmer id was set.
        await devices.ReconcileNowAsync();
        return devices.ProgrammerDeviceId ?? Guid.Empty;
    }

    /// <summary>Signs in through MainViewModel as the admin (whom the seat check lets in) and registers the programmer.</summary>
    public async Task SignInAsAdminAsync()
    {
        Ui.MockEmail = "admin@melvario.test";
        await Main.SignInCommand.ExecuteAsync(null);
        // The command only signs in; reconciling afterwards registers the programmer, as in
        // SignInAsync.
        await Get<IDeviceService>().ReconcileNowAsync();
    }

    /// <summary>
    /// Signs the dealer in behind the install seat check (which lets only the admin through): the mock
    /// sign-in as <see cref="SignInAsync"/>, and MainViewModel holding the account as a passed check leaves it.
    /// </summary>
    public async Task SignInDealerBehindSeatCheckAsync()
    {
        await SignInAsync(ApiFixture.Dealer);
        // Set directly instead of running SignInCommand, so MainViewModel holds the dealer as a
        // signed-in operator.
        Main.IsSignedIn = true;
        Main.IsDealerOrAdmin = true;
        Main.OperatorAccountIdForTest = ApiFixture.Dealer;
    }

    public MainViewModel Main => Get<MainViewModel>();

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the programmer start loop before the container disposes the
        // singletons it uses.
        _stop.Cancel();
        await Services.DisposeAsync();
    }
}
