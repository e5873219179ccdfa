using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Auth;
using MELVARIO.Desktop.Services.Bridge;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Desktop.Services.Ui;
using MELVARIO.Desktop.ViewModels;
using MELVARIO.Desktop.Views;
using MELVARIO.Desktop.Views.Behaviors;
using MELVARIO.Domain.Interfaces;

namespace MELVARIO.Desktop;

public partial class App : Application
{
    // Cancels on app exit so background loops and in-flight awaits stop.
    private readonly CancellationTokenSource _appCts = new();

    // IHost ties the DI container to the app lifetime so background services
    // shut down with it; held so OnExit can stop it gracefully.
    private IHost? _host;

    // The crash banner uses its own local file logger so it works even if
    // DI/host start fails — a host startup exception would otherwise be
    // swallowed and the app just dies with no file and no visible error.
    private MELVARIO.Desktop.Services.Logging.FileLoggerProvider? _fileLog;

    /// <summary>
    /// async void is the only form this override allows, so every exception from StartUpAsync has
    /// to be caught here; one that escaped would be rethrown on the dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try { await StartUpAsync(); }
        catch (Exception ex) {
            // The host never came up. Log + MessageBox so the app dies LOUD
            // and the file has the reason.
            FailStartup(ex);
        }
    }

    /// <summary>
    /// Startup threw (DI/host/db/auth). Write the banner+details to the local log
    /// and show a MessageBox, then exit.
    /// </summary>
    private void FailStartup(Exception ex)
    {
        // The log is written before the dialog, because the dialog blocks until dismissed and the
        // reason has to be on disk even if the process is killed while it shows.
        WriteCrash("Startup failed", ex);
        DialogFocus.Show(
            $"MELVARIO could not start, and the reason has been written to the log.\n\n{ex.GetType().Name}: {ex.Message}",
            "MELVARIO: could not start", MessageBoxButton.OK, MessageBoxImage.Error);
        // Exit code 1 tells whatever launched the process that startup failed.
        Shutdown(1);
    }

    private async Task StartUpAsync()
    {
        // Hover-guard runs FIRST so it covers windows opened during startup.
        DropdownHoverScrollGuard.Install();

        // Unset falls back to "Production", the name the generic host also uses by default, so the
        // early logger and the host pick the same environment file.
        var envName = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
        // A small configuration built before the host exists, only for the file logger. Both files
        // are optional here, so a missing appsettings.json still leaves crash logging working when
        // the host's required load fails.
        var rawConfig = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{envName}.json", optional: true)
            .Build();

        // The development key fallback is allowed only when the environment name equals
        // Development, compared without case.
        _fileLog = new MELVARIO.Desktop.Services.Logging.FileLoggerProvider(
            MELVARIO.Desktop.Services.Logging.FileLoggerProvider.DefaultLogDirectory,
            new MELVARIO.Desktop.Services.Logging.LogEncryptor(
                rawConfig["LocalLogs:PublicKeySpki"],
                rawConfig["LocalLogs:KeyId"],
                allowDevKeyFallback: envName.Equals(Environments.Development, StringComparison.OrdinalIgnoreCase)),
            MELVARIO.Desktop.Services.Logging.DebugLogPolicy.FromConfiguration(
                rawConfig["LocalLogs:MinimumLevel"],
                rawConfig.GetSection("LocalLogs:VerboseCategories").Get<string[]>()));
        _fileLog.WriteLaunchBanner();
        // The crash handlers attach once _fileLog exists, so WriteCrash has a target, and before
        // the host is built, so failures on other threads during host startup are recorded.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((ctx, cfg) =>
            {
                cfg.SetBasePath(AppContext.BaseDirectory);
                // Required here, unlike the early load: a missing file throws from Build and ends
                // in FailStartup, which can still log because _fileLog is set.
                cfg.AddJsonFile("appsettings.json", optional: false);
                cfg.AddJsonFile($"appsettings.{ctx.HostingEnvironment.EnvironmentName}.json", optional: true);
            })
            .ConfigureServices((ctx, services) =>
                ConfigureServices(ctx.Configuration, ctx.HostingEnvironment.EnvironmentName, services))
            .ConfigureLogging(l =>
            {
                l.AddDebug();
                l.AddProvider(_fileLog); // crash framing → local log
                l.SetMinimumLevel(LogLevel.Debug);
                // Per-request HTTP client logging is held to warnings although the minimum above
                // is Debug.
                l.AddFilter("System.Net.Http", LogLevel.Warning);
                l.AddFilter("Microsoft.Extensions.Http", LogLevel.Warning);
            })
            .Build();

        // Starts every hosted service, including the loopback bridge listener; app exit during the
        // start cancels it.
        await _host.StartAsync(_appCts.Token);

        // Programmer status service, started non-blocking after host startup.
        var programmer = _host.Services.GetRequiredService<IProgrammerStatusService>();
        // On the thread pool so a slow start never holds the UI thread; the task is discarded, so
        // its failures surface only through the unobserved-task handler.
        _ = Task.Run(() => programmer.StartAsync(_appCts.Token), _appCts.Token);

        // Instantiate the disconnect recovery monitor now so it is live
        // before the first device event (it's a plain registered singleton).
        _ = _host.Services.GetRequiredService<MELVARIO.Desktop.Services.HardwareDisconnectMonitor>();

        var detection = _host.Services.GetRequiredService<IEcuDetectionService>();

        // Any detection state change drives the display text with the model
        // and the installed tune where recognized.
        var lcd = _host.Services.GetRequiredService<ProgrammerDisplayService>();
        // Subscribed before the initial push below, so no state change falls between reading the
        // current state and listening for the next.
        detection.StateChanged += (_, _) =>
            lcd.OnDetectionStateChanged(
                detection.State,
                detection.Resolution?.ModelNumber,
                detection.Resolution?.Ecu?.InstalledTune);
        lcd.OnDetectionStateChanged(
            detection.State,
            detection.Resolution?.ModelNumber,
            detection.Resolution?.Ecu?.InstalledTune);

        var sessionGuard = _host.Services.GetRequiredService<ISessionGuard>();
        // PreProcessInput fires for every input event on the UI thread, so RecordActivity runs on
        // each key press and mouse move and has to stay cheap.
        InputManager.Current.PreProcessInput += (_, _) => sessionGuard.RecordActivity();

        var vm  = _host.Services.GetRequiredService<MainViewModel>();
        var win = new MainWindow { DataContext = vm };
        Current.MainWindow = win;
        win.Show();

        _ = vm.InitializeAsync(_appCts.Token); // fire and forget; never blocks the UI
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelled first, so background loops see the cancellation before the host starts
        // stopping its services.
        _appCts.Cancel();
        // StopAsync runs on a pool thread and is waited on here; the 3-second limit bounds how
        // long exit can wait on a service that won't stop.
        if (_host is not null)
        {
            // The process ends when OnExit returns: the host is stopped (off the UI thread) and
            // disposed before that.
            Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(3))).GetAwaiter().GetResult();
            _host.Dispose();
        }
        // Written after the host is disposed, so the session-end marker follows anything logged
        // during shutdown.
        _fileLog?.WriteSessionEnd();
        base.OnExit(e);
    }

    // UI-thread crash framing: ViewModel handlers run here, NOT in a bg task.
    private void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrash("UI-thread (Dispatcher) unhandled exception", e.Exception);
        e.Handled = true; // show the dialog, let the message loop live — don't silently die
        DialogFocus.Show(
            $"An unexpected error occurred and has been written to the log.\n\n{e.Exception.GetType().Name}: {e.Exception.Message}",
            "MELVARIO: unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// This event can't be cancelled, only recorded. An ExceptionObject that isn't an Exception
    /// becomes null and is logged as having no exception object.
    /// </summary>
    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        WriteCrash($"AppDomain unhandled exception (terminating={e.IsTerminating})", e.ExceptionObject as Exception);

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrash("Unobserved Task exception", e.Exception);
        e.SetObserved();
    }

    /// <summary>
    /// Single funnel for crash framing: writes one CRASH record (exception +
    /// inner exceptions + stack) to the local log. The local logger is
    /// independent of host/DI startup, so this works even when the host never
    /// came up. Never throws (it's already the recovery path).
    /// </summary>
    private void WriteCrash(string channel, Exception? ex)
    {
        // ex.ToString() carries the type, message, inner exceptions and stack; the timestamp is
        // UTC.
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} CRIT CRASH: {channel}{(ex is null ? " (no exception object)" : Environment.NewLine + ex)}";
        // _fileLog is null when the crash comes before it was created, and then nothing is
        // written.
        try { _fileLog?.Write(line); } catch { /* last-resort logger */ }
    }

    /// <summary>
    /// Service registration for the host.
    /// </summary>
    private static void ConfigureServices(
        IConfiguration config, string environmentName, IServiceCollection services)
    {
        // A missing flag reads as false, so each mock is opt-in.
        var useMockEcu        = config.GetValue<bool>("Features:UseMockEcu");
        var useMockProgrammer = config.GetValue<bool>("Features:UseMockProgrammer");
        var useMockAuth       = config.GetValue<bool>("Features:UseMockAuth");
        var apiBase           = config["Azure:ApiBaseUrl"] ?? "http://localhost:5169";

        // Hard-fail: a mock flag must never reach a non-Development env.
        MockAuthPolicy.Enforce(useMockAuth, environmentName);
        // Runs during host build, before any registration, so a rejected flag throws into
        // FailStartup.
        MockProgrammerPolicy.Enforce(useMockProgrammer, environmentName);

        // IInstallIdentityService is always concrete (no mock variant).
        services.AddSingleton<IInstallIdentityService, InstallIdentityService>();

        // The concrete auth service must be registered so the IAuthService
        // forwarding factory below can resolve it.
        if (useMockAuth)
            services.AddSingleton<MockAuthService>();
        else
            services.AddSingleton<EntraAuthService>();
        // The wrapper resolves the concrete singleton registered above, so the concrete type and
        // IAuthService share one inner instance.
        services.AddSingleton<IAuthService>(sp =>
        {
            // Either branch is wrapped in the forwarding HandedSessionAuthService.
            IAuthService inner = useMockAuth
                ? sp.GetRequiredService<MockAuthService>()
                : sp.GetRequiredService<EntraAuthService>();
            return new HandedSessionAuthService(inner);
        });

        // Singleton so everything shares the same portal presence state.
        services.AddSingleton<PortalPresence>();

        // Local bridge: DesktopBridgeHost implements IBridgeHost;
        // LoopbackBridgeServer runs as a hosted service.
        services.AddSingleton<IBridgeHost, DesktopBridgeHost>();
        // Started and stopped with the host; a port in use only logs a warning, so it can't fail
        // startup.
        services.AddHostedService<LoopbackBridgeServer>();

        services.AddTransient<AuthHttpHandler>();
        services.AddTransient<CorrelationIdHandler>();

        // ECU flash-state cache. Singleton so all consumers share one snapshot.
        services.AddSingleton<IEcuFlashStateService, EcuFlashStateService>();

        // Process-scoped session guard shared by every consumer.
        services.AddSingleton<ISessionGuard, SessionGuard>();

        // The source is fixed from Features:UseMockEcu when first resolved; both switching
        // services read it from here.
        services.AddSingleton<IEcuSourceService>(_ =>
            new EcuSourceService(useMockEcu
                ? EcuSource.Simulated
                : EcuSource.Hardware));

        // Two concrete ECU interface implementations.
        // MockEcuInterface: dev/CI path.
        // DllEcuInterface: wraps the real diagnostic protocol library.
        // SwitchingEcuInterface routes to whichever is active per IEcuSourceService.
        services.AddSingleton<MockEcuInterface>();
        // Both implementations are registered whatever the flag, because the switcher is
        // constructed with both.
        services.AddSingleton<DllEcuInterface>();
        services.AddSingleton<IEcuInterface>(sp => new SwitchingEcuInterface(
            sp.GetRequiredService<IEcuSourceService>(),
            sp.GetRequiredService<DllEcuInterface>(),
            sp.GetRequiredService<MockEcuInterface>()));

        // Dev simulator writes to MockEcuInterface only.
        services.AddSingleton<IDevEcuSimulator>(sp => sp.GetRequiredService<MockEcuInterface>());

        // RC-reset service: SwitchingRcResetService routes between the mock
        // and the K-line implementation via IEcuSourceService.
        services.AddSingleton<MockRcResetService>();
        services.AddSingleton<KlineRcResetService>();
        services.AddSingleton<IRcResetService>(sp => new SwitchingRcResetService(
            sp.GetRequiredService<IEcuSourceService>(),
            sp.GetRequiredService<KlineRcResetService>(),
            sp.GetRequiredService<MockRcResetService>()));

        // Programmer status service — the mock branch stays for dev/CI.
        if (useMockProgrammer)
            services.AddSingleton<IProgrammerStatusService, MockProgrammerStatusService>();
        else
            services.AddSingleton<IProgrammerStatusService, UsbProgrammerStatusService>();

        // Display WRITE transport: no-op writer for the mock programmer,
        // U-comms writer for the real one.
        if (useMockProgrammer)
            services.AddSingleton<IProgrammerDisplayWriter, NullProgrammerDisplayWriter>();
        else
            services.AddSingleton<IProgrammerDisplayWriter, UCommsProgrammerDisplayWriter>();
        services.AddSingleton<ProgrammerDisplayService>();
        // Forwards to the same ProgrammerDisplayService instance that StartUpAsync wires to
        // detection changes.
        services.AddSingleton<IProgrammerDisplay>(sp =>
            sp.GetRequiredService<ProgrammerDisplayService>());

        // Flash gate: read the FlashGate: voltage thresholds from appsettings.
        services.AddSingleton(
            config.GetSection("FlashGate").Get<VoltageGateOptions>()
            ?? new VoltageGateOptions());

        // Handlers run in the order added, so CorrelationIdHandler sees each request before
        // AuthHttpHandler.
        services.AddHttpClient("melvario-api", c => c.BaseAddress = new Uri(apiBase))
            .AddHttpMessageHandler<CorrelationIdHandler>()
            .AddHttpMessageHandler<AuthHttpHandler>();

        // Anonymous client: no auth handler.
        services.AddHttpClient(MainViewModel.AnonymousApiClient, c => c.BaseAddress = new Uri(apiBase))
            .AddHttpMessageHandler<CorrelationIdHandler>();

        services.AddSingleton<IModelScanConfigService, ModelScanConfigService>();
        services.AddSingleton<IEcuModelProtocolCatalogue, EcuModelProtocolCatalogue>();
        // Identification engine + the disconnect recovery monitor + the
        // firmware check and firmware-update flow.
        services.AddSingleton<IEcuDetectionService, EcuDetectionService>();
        services.AddSingleton<HardwareDisconnectMonitor>();
        services.AddSingleton<IFirmwareCheckService, FirmwareCheckService>();
        services.AddSingleton<IFirmwareUpdateFlow, FirmwareUpdateFlow>();

        // Read/write service.
        services.AddSingleton<IEcuService, EcuService>();
        // Ownership-transfer service.
        services.AddSingleton<IOwnershipTransferService, OwnershipTransferService>();

        // Single voltage + read authority so live voltage gating is identical
        // everywhere it is resolved.
        services.AddSingleton<IWritePreflight>(sp => new WritePreflight(
            () => sp.GetRequiredService<IDeviceService>().LiveVoltage,
            config.GetSection("FlashGate").Get<VoltageGateOptions>() ?? new VoltageGateOptions()));

        // Authenticated-write flash service.
        services.AddSingleton<IFlashService, FlashService>();

        // Diagnostic log bundling + encryption
        services.AddSingleton<IDebugLogBundler, DebugLogBundler>();
        // A second encryptor, separate from the crash logger's; same keys, and the dev fallback
        // under the same environment rule.
        services.AddSingleton<ILogEncryptor>(sp => new LogEncryptor(
            config["LocalLogs:PublicKeySpki"],
            config["LocalLogs:KeyId"],
            sp.GetRequiredService<IHostEnvironment>().IsDevelopment()));
        // Flash session recorder.
        services.AddSingleton<IFlashLogService, FlashLogService>();

        // DeviceService is the shared back-end for MyEcusViewModel and
        // MyDevicesViewModel. Both resolve the same singleton instance.
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<MyEcusViewModel>();
        services.AddSingleton<MyDevicesViewModel>();
        services.AddSingleton<SupportedEcusViewModel>();

        // UI glue + modal seams. Registered BEFORE MainViewModel.
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IUserPrompt, WpfUserPrompt>();
        services.AddSingleton<IStockWriteUi, WpfStockWriteUi>();
        services.AddSingleton<INominationUi, WpfNominationUi>();
        // The one shared "open Write ECU" editor launcher.
        services.AddSingleton<IWriteEcuLauncher, WriteEcuLauncher>();
        services.AddSingleton<IWriteFlowUi, WpfWriteFlowUi>();
        services.AddSingleton<IFirmwareUpdateUi, WpfFirmwareUpdateUi>();
        services.AddSingleton<IMainDialogs, WpfMainDialogs>();

        // MainViewModel is a singleton so it survives window teardown
        // and polling continues.
        services.AddSingleton<MainViewModel>();

        // Transient: a fresh editor per open.
        services.AddTransient<WriteEcuViewModel>();
    }
}
