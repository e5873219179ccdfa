using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace MELVARIO.Desktop.Services.Programmer;

public sealed class UsbProgrammerStatusService : IProgrammerStatusService, IDisposable
{
    internal const string ProgrammerHardwareId = "VID_0483&PID_5740";

    private static readonly Regex ComPortRegex = new(@"\((COM\d+)\)", RegexOptions.Compiled);

    // While voltage reads keep failing, the run is reported again at most once per this interval,
    // so a persistent fault stays visible in the log without a warning every second.
    private static readonly TimeSpan VoltageFailureReminder = TimeSpan.FromMinutes(5);

    // Where the chosen programmer's serial is remembered between launches, so the
    // picker pre-selects it next time.
    private static readonly string PrefsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talbetro", "MELVARIO", "programmer.json");

    /// <summary>An unacknowledged decision is asked again this many times…</summary>
    internal int DeclinedRetryBudget = 2;
    /// <summary>…waiting this long after the decline before each ask.</summary>
    internal TimeSpan DeclinedRetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Single-flight gate around <see cref="ApplyDetectedPortsCoreAsync"/>. Every application of a scan — the
    /// <c>StartAsync</c> sweep, arrival/removal handlers, the declined-decision retry, and the new-port check — is
    /// routed through it, so two overlapping scans never evaluate the same presence snapshot concurrently and
    /// leave the state to whichever finished last.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    private readonly IEcuInterface? _ecu;
    private readonly ILogger<UsbProgrammerStatusService> _logger;
    private readonly string _hardwareId = "VID_0483&PID_5740";
    private readonly object _stateLock = new();
    private ManagementEventWatcher? _watcher;
    private int _voltageMillivolts;
    private long? _voltageTakenAt;
    private HashSet<string> _lastPorts = new();
    private int _voltageFailureRun;
    private DateTime _voltageFailureRunStartedUtc;
    private DateTime _voltageFailureLastLoggedUtc;
    private CancellationToken _ct;
    private CancellationTokenSource? _voltageCts;
    // The programmer the service is currently talking to. Once chosen, the choice is pinned
    // while the set of candidate ports stays the same, so it is not re-probed on every scan.
    private string? _pinnedPort;
    private string? _pinnedSerial;
    private string? _rememberedSerial;
    // The port names the operating system enumerated at the last scan — broader than the probed
    // candidates. Feeds the new-port check.
    private HashSet<string> _osPortsAtLastScan = new(StringComparer.OrdinalIgnoreCase);
    // Whether a declined decision is still to be asked again. A failed
    // candidate can become a programmer a moment later; see RetryDeclinedDecisionAsync.
    private int _declinedRetriesLeft;
    private long? _declinedAt;
    private volatile bool _firmwareUpdateInProgress;
    // The shared flash-activity signal: while a flash is active the VPP rail is left alone.
    // Null when the service is not registered.
    private readonly IEcuFlashStateService? _flashState;

    // Decides from the harness supply reading when VPP is powered down and when that decision rearms.
    private readonly VppIdleGuard _vppGuard;

    /// <summary>Replaces WMI detection of the candidate ports when set.</summary>
    internal Func<List<PortInfo>>? PortScanner;

    /// <summary>Why the last detection found no programmer, or null.</summary>
    public string? DetectionNote { get; private set; }

    /// <summary>
    /// Tells a real programmer from other hardware sharing its USB-serial chip. When null, the ECU's
    /// probe is used; with no ECU either, no probe takes place.
    /// </summary>
    internal Func<string, CancellationToken, Task<bool>>? ProbePort { get; set; }

    /// <summary>
    /// Asks the operator to choose among several programmers. Takes the
    /// candidates and the remembered serial (null on first use) and returns the chosen port name, or
    /// null if cancelled. The default shows <see cref="ProgrammerPickerDialog"/>.
    /// </summary>
    internal Func<List<PortInfo>, string?, Task<string?>>? PortPicker { get; set; }

    /// <summary>Records the chosen programmer. Defaults to %LOCALAPPDATA%; tests stub it to stay hermetic.</summary>
    internal Action<string>? PersistRememberedSerial { get; set; }

    /// <summary>The last-chosen CPU serial, pre-selected in the picker.</summary>
    internal string? RememberedSerial
    {
        get => _rememberedSerial;
        set => _rememberedSerial = value;
    }

    public ProgrammerConnectionState ConnectionState { get; private set; } = ProgrammerConnectionState.Disconnected;
    public Guid? ConnectionId { get; private set; }
    public decimal? VoltageV { get; private set; }
    public string? ComPortName { get; private set; }
    public string? CpuSerial { get; private set; }
    public string? FirmwareVersion { get; internal set; }

    /// <summary>
    /// The most recent programmer-supply reading in millivolts and how long ago it was taken.
    /// Null until a reading lands on the current connection.
    /// </summary>
    public (int Millivolts, TimeSpan Age)? LastVoltageReading
    {
        get
        {
            lock (_stateLock)
            {
                if (_voltageTakenAt is not { } taken) return null;
                // The age comes from Stopwatch timestamps, so changes to the wall clock do not
                // affect it.
                return (_voltageMillivolts, Stopwatch.GetElapsedTime(taken));
            }
        }
    }

    public event EventHandler? StatusChanged;

    public UsbProgrammerStatusService(
        IConfiguration config, ILogger<UsbProgrammerStatusService> logger, IServiceProvider services)
    {
        _logger = logger;
        // GetService returns null when the service is not registered. Every use of _ecu allows for
        // that.
        _ecu = services.GetService<IEcuInterface>();
        _rememberedSerial = LoadRememberedSerial();
        _flashState = services.GetService<IEcuFlashStateService>();
        // The thresholds come from configuration, with defaults of 6000 mV and 7000 mV. How they
        // are applied is VppIdleGuard's rule.
        _vppGuard = new VppIdleGuard(
            config.GetValue("Programmer:VppOffBelowMillivolts", 6000),
            config.GetValue("Programmer:VppRearmAboveMillivolts", 7000));
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        _ct = ct;

        // The initial sweep runs before the watcher starts, so the state is known before any
        // device-change event arrives.
        await ApplyDetectedPortsAsync(ScanPorts());

        const string query = "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3";

        _watcher = new ManagementEventWatcher(new WqlEventQuery(query));
        _watcher.EventArrived += OnDeviceChanged;

        try
        {
            _watcher.Start();
            _logger.LogInformation("USB device monitoring started. Hardware ID: {HardwareId}", _hardwareId);

            // Not awaited. The monitor runs alongside the wait below and stops on the same token.
            RunPresenceMonitorAsync(ct);

            // Keeps StartAsync pending until cancellation, so the finally block stops the watcher
            // only at shutdown.
            while (!ct.IsCancellationRequested)
                await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            _watcher.Stop();
        }
    }

    /// <summary>
    /// Periodic presence backstop, once a second outside firmware updates: confirms the connected
    /// COM port is still enumerated, re-scans when new ports appeared without a device-change event,
    /// and asks again about a declined decision.
    /// </summary>
    private async Task RunPresenceMonitorAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { break; }
            // During a firmware update every check is skipped. EndFirmwareUpdate triggers the
            // re-scan.
            if (!_firmwareUpdateInProgress)
            {
                // One failed check must not end the monitor for the rest of the session.
                try
                {
                    CheckPhysicalPresence();
                    await CheckForNewPortsAsync();
                    await RetryDeclinedDecisionAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Programmer presence check failed; it runs again in a second");
                }
            }
        }
    }

    /// <summary>
    /// When no candidate answered as a programmer, re-applies a fresh scan after
    /// <see cref="DeclinedRetryDelay"/>, up to <see cref="DeclinedRetryBudget"/> times per presence change.
    /// </summary>
    internal async Task RetryDeclinedDecisionAsync()
    {
        // Nothing to do unless a decline was recorded and retries remain.
        if (_declinedAt is not { } at || _declinedRetriesLeft <= 0) return;
        // The delay is measured from the decline, not from the previous retry.
        if (Stopwatch.GetElapsedTime(at) < DeclinedRetryDelay) return;

        // The budget is spent and _declinedAt is cleared before the scan. The scan's own decline
        // can then set a new deferral that is measured from now.
        _declinedRetriesLeft--;
        _declinedAt = null;
        _logger.LogInformation(
            "No candidate answered as a programmer — asking again ({Left} retr{Plural} left after this)",
            _declinedRetriesLeft, _declinedRetriesLeft == 1 ? "y" : "ies");
        await ApplyDetectedPortsAsync(ScanPorts());
    }

    /// <summary>
    /// Catches a serial port appearing when no device-change event arrived, by comparing the OS port
    /// list with the one recorded at the last scan.
    /// </summary>
    internal async Task CheckForNewPortsAsync()
    {
        IReadOnlyList<string> os;
        try { os = ListSerialPorts(); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Serial-port listing failed");
            return;
        }
        // _osPortsAtLastScan ignores case, so "com3" and "COM3" count as the same port.
        var added = os.Where(p => !_osPortsAtLastScan.Contains(p)).ToList();
        if (added.Count == 0) return;

        _logger.LogInformation(
            "COM port(s) {Ports} appeared without a device-change scan — re-scanning", string.Join(", ", added));
        await ApplyDetectedPortsAsync(ScanPorts());
    }

    /// <summary>
    /// Suspends device-change handling and presence checks while a programmer firmware update
    /// owns the serial port.
    /// </summary>
    public void BeginFirmwareUpdate() => _firmwareUpdateInProgress = true;

    /// <summary>
    /// Re-reads the firmware version over a fresh connection, with <c>FirmwareVersion</c> cleared first
    /// so a version from before the update is not kept. Best effort: a failed read leaves it null.
    /// </summary>
    public async Task RefreshFirmwareVersionAsync(CancellationToken ct = default)
    {
        if (_ecu is null) return;
        FirmwareVersion = null;
        try
        {
            using var versionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source honours both the caller's token and a 5-second limit.
            versionCts.CancelAfter(TimeSpan.FromSeconds(5));
            FirmwareVersion = await _ecu.GetProgrammerFirmwareVersionAsync(versionCts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not re-read the programmer firmware version after an update");
        }
        // Fires on both outcomes: a read that finds nothing must publish the cleared value too.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends the firmware-update suspension and immediately re-detects the programmer after its reboot.
    /// </summary>
    public void EndFirmwareUpdate()
    {
        _firmwareUpdateInProgress = false;
        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyDetectedPortsAsync(ScanPorts());
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Port re-scan after firmware update failed"); }
        });
    }

    /// <summary>
    /// async void: an exception escaping here could not be observed by any caller, so every failure
    /// is caught inside.
    /// </summary>
    private async void OnDeviceChanged(object sender, EventArrivedEventArgs e)
    {
        // During a firmware update the update owns the port; EndFirmwareUpdate re-scans afterwards.
        if (_firmwareUpdateInProgress)
        {
            return;
        }
        try
        {
            // In Win32_DeviceChangeEvent, EventType 2 is a device arrival and 3 a removal. The
            // query admits only these two values.
            var event_type = (ushort)e.NewEvent.Properties["EventType"].Value;
            await HandleDeviceChangeAsync(event_type == 2);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Programmer state query failed after USB change");
        }
    }

    internal async Task HandleDeviceChangeAsync(bool isArrival)
    {
        // A removal scans immediately; an arrival waits for the device to settle first.
        if (isArrival && DeviceSettleDelay > TimeSpan.Zero)
        {
            await Task.Delay(DeviceSettleDelay, _ct);
        }

        var ports = ScanPorts();
        _logger.LogDebug(
            "USB device {Kind}: scan found {Count} programmer port(s); connection state is {State} on {Port}",
            isArrival ? "arrival" : "removal", ports?.Count ?? -1, ConnectionState, ComPortName ?? "(none)");
        await ApplyDetectedPortsAsync(ports);
    }

    private List<PortInfo>? ScanPorts() =>
        PortScanner is not null ? PortScanner() : DetectPorts();

    // The port names the operating system enumerates; a seam so tests see no live hardware.
    internal Func<IReadOnlyList<string>> ListSerialPorts { get; set; } = () => SerialPort.GetPortNames();

    // How long an arrival waits before scanning.
    internal TimeSpan DeviceSettleDelay = TimeSpan.FromMilliseconds(500);

    // The WMI seam of the detection path, like ListSerialPorts: captions and PNP ids flow through it
    // unchanged, while COM-port matching and direct-USB filtering stay in the real code.
    internal Func<string, IReadOnlyList<PnpEntity>> QueryPnpEntities { get; set; } = QueryWmi;

    private static IReadOnlyList<PnpEntity> QueryWmi(string wql)
    {
        var entities = new List<PnpEntity>();
        using (var searcher = new ManagementObjectSearcher(wql))
        using (var results = searcher.Get())
        {
            foreach (ManagementObject device in results)
            {
                // Each ManagementObject is disposed as soon as its two properties have been copied
                // out.
                using (device)
                {
                    var caption = device["Caption"]?.ToString();
                    var pnpId = device["PNPDeviceID"]?.ToString();
                    entities.Add(new PnpEntity(caption, pnpId));
                }
            }
        }
        return entities;
    }

    private List<PortInfo>? DetectPorts()
    {
        IReadOnlyList<PnpEntity> entities;
        try
        {
            // The LIKE wildcards let the id match anywhere in the PNP id.
            // IsDirectUsbProgrammerPort narrows the result afterwards.
            entities = QueryPnpEntities(
                "SELECT Caption, PNPDeviceID FROM Win32_PnPEntity " +
                $"WHERE PNPDeviceID LIKE '%{_hardwareId}%'");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WMI programmer query failed - leaving the connection state unchanged");
            // Null means "detection unknown", not "nothing present". ApplyDetectedPortsCoreAsync
            // then only refreshes the OS port baseline and leaves the connection as it is. An
            // empty list, by contrast, disconnects.
            return null;
        }

        var ports = new List<PortInfo>();
        foreach (var (caption_raw, pnp_raw) in entities)
        {
            var caption = caption_raw ?? string.Empty;
            var pnpId = pnp_raw ?? string.Empty;
            // Takes the COM name from the caption's parentheses. For example, "USB Serial Device
            // (COM7)" gives "COM7".
            var m = ComPortRegex.Match(caption);
            // Only a COM port on a direct USB programmer device counts; other devices can match the id too.
            if (m.Success && IsDirectUsbProgrammerPort(pnpId))
            {
                // The serial may be null when the PNP id has no usable last segment.
                ports.Add(new PortInfo(m.Groups[1].Value, ExtractSerial(pnpId)));
            }
        }
        return ports;
    }

    /// <summary>
    /// Decides whether a PNP id could be the programmer. Accepts the plain form
    /// "USB\VID_0483&amp;PID_5740\..." and the composite child form
    /// "USB\VID_0483&amp;PID_5740&amp;MI_0n\..."; anything else, such as a USBSTOR pass-through
    /// or an unrelated device, is filtered out.
    /// </summary>
    internal static bool IsDirectUsbProgrammerPort(string pnpId)
    {
        if (string.IsNullOrEmpty(pnpId))
            return false;

        const string directUsbProgrammerPath = "USB\\VID_0483&PID_5740";
        if (!pnpId.StartsWith(directUsbProgrammerPath, StringComparison.OrdinalIgnoreCase))
            return false;

        var nextChar = pnpId.Length > directUsbProgrammerPath.Length
            ? pnpId[directUsbProgrammerPath.Length]
            : '\0';
        // Only '&' (composite child) or '\' (next path segment) may follow the id.
        // "USB\VID_0483&PID_57401\X" fails on '1', and the bare id with nothing after gives '\0'
        // and fails.
        return nextChar is '&' or '\\';
    }

    // The serial is the last path segment of the PNP device id. Shown in the picker and
    // remembered as the operator's choice.
    private static string? ExtractSerial(string pnpId)
    {
        var i = pnpId.LastIndexOf('\\');
        // "USB\VID_0483&PID_5740\ABC123" yields "ABC123". A trailing backslash or no backslash at
        // all yields null.
        return i >= 0 && i < pnpId.Length - 1 ? pnpId[(i + 1)..] : null;
    }

    // Several paths apply scans (startup, device-change events, the presence monitor, firmware updates).
    // Without exclusion, two overlapping calls could each read the same presence and race to call
    // SetConnectedState.
    private async Task ApplyDetectedPortsAsync(List<PortInfo>? portInfos)
    {
        // If _ct is cancelled while waiting, the exception escapes here, before the try. The lock
        // was never taken, so it is not released.
        await _applyLock.WaitAsync(_ct);
        try { await ApplyDetectedPortsCoreAsync(portInfos); }
        catch (OperationCanceledException) { }
        finally { _applyLock.Release(); }
    }

    private async Task ApplyDetectedPortsCoreAsync(List<PortInfo>? portInfos)
    {
        // Refresh the operating system's own port list on every scan so the new-port check tracks
        // what is actually present. Captured first so a caller with
        // nothing to report (portInfos == null) still leaves an accurate baseline.
        try { _osPortsAtLastScan = new HashSet<string>(ListSerialPorts(), StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) { _logger.LogDebug(ex, "Serial-port listing failed"); }

        if (portInfos == null)
            return;

        var detectedPortNames = portInfos.Select(p => p.Port).ToList();
        var detected = detectedPortNames.ToHashSet();
        // The comparison is on port names only. A changed serial on the same ports counts as
        // unchanged.
        var changed = !detected.SetEquals(_lastPorts);
        _lastPorts = detected;
        if (changed) _declinedRetriesLeft = DeclinedRetryBudget; // fresh presence: a new decision may exist now
        _declinedAt = null; // and a new scan supersedes any stale deferral
        string? port, serial;
        // Nothing present disconnects and clears any note: an empty bus is not reported as a
        // failed detection.
        if (detectedPortNames.Count == 0)
        {
            // Nothing present: forget the pinned programmer.
            _pinnedPort = null;
            _pinnedSerial = null;
            port = null;
            serial = null;
            DetectionNote = null;
        }
        else if (!changed && _pinnedPort != null && detectedPortNames.Contains(_pinnedPort))
        {
            // Same ports as last scan and our programmer is still among them: keep following it
            // without probing it again.
            port = _pinnedPort;
            serial = _pinnedSerial;
        }
        else
        {
            // Fresh presence, or the pinned programmer is no longer there: (re)decide.
            var chosen = await ChooseProgrammerAsync(portInfos);
            _pinnedPort = chosen?.Port;
            _pinnedSerial = chosen?.Serial;
            port = chosen?.Port;
            serial = chosen?.Serial;
        }

        SetConnectedState(port, serial);
    }

    /// <summary>
    /// Picks the programmer among the detected candidates. With a probe, each candidate is probed:
    /// exactly one answering is taken and remembered, none answering leaves a detection note (and
    /// may be asked again), several answering go to the operator. Without a probe, a single candidate
    /// is taken as is and otherwise the operator picks.
    /// </summary>
    private async Task<PortInfo?> ChooseProgrammerAsync(List<PortInfo> portInfos)
    {
        DetectionNote = null;
        var probe = ProbePort
            ?? (_ecu is null
                ? null
                : new Func<string, CancellationToken, Task<bool>>((port, token) => _ecu.ProbeIsProgrammerAsync(port, token)));

        if (probe is null)
        {
            // No probe available: a single candidate is taken, otherwise the operator picks.
            if (portInfos.Count == 1)
                return portInfos[0];
            return await PickAsync(portInfos);
        }

        // Probe in port order, awaiting each probe so no two ports are open at once.
        var programmers = new List<PortInfo>();
        foreach (var p in portInfos)
        {
            try
            {
                // Probes share the service token, so shutting down stops a probe mid-sweep.
                var ok = await probe(p.Port, _ct);
                _logger.LogDebug(
                    "Probe: {Port} ({Serial}) {Verdict}",
                    p.Port, p.Serial ?? "?", ok ? "is a programmer" : "is NOT a programmer");
                if (ok)
                    programmers.Add(p);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A port that won't open or times out simply doesn't answer the probe.
                _logger.LogDebug(ex, "Probe failed on {Port}", p.Port);
            }
        }

        if (programmers.Count == 1)
        {
            _logger.LogInformation(
                "Selected programmer {Serial} on {Port} by firmware probe ({Others} other candidate port(s) declined)",
                programmers[0].Serial, programmers[0].Port, portInfos.Count - 1);
            RememberSerial(programmers[0].Serial);
            return programmers[0];
        }

        if (programmers.Count == 0)
        {
            // Nothing answered as a programmer: report it honestly and, while retries remain, ask again later.
            var all = string.Join(", ", portInfos.Select(p => $"{p.Port} ({p.Serial ?? "no serial"})"));
            DetectionNote = portInfos.Count == 1
                ? $"{portInfos[0].Port} is not a programmer"
                : $"none of {all} is a programmer";
            _logger.LogInformation("No programmer among the candidate port(s): {Found}", all);
            // The budget was already decremented by RetryDeclinedDecisionAsync before its scan got
            // here. With a budget of 2, the first decline, retry 1 (one retry left) and retry 2
            // (none left) all run, and only the first two re-arm a retry.
            if (_declinedRetriesLeft > 0) _declinedAt = Stopwatch.GetTimestamp(); // revisited by RetryDeclinedDecisionAsync
            return null;
        }

        // Several answered — let the operator choose.
        return await PickAsync(programmers);
    }

    private async Task<PortInfo?> PickAsync(List<PortInfo> candidates)
    {
        // The test override wins; cancellation returns null, which the
        // caller treats as "nothing chosen yet".
        var pick = PortPicker ?? ShowPortPickerAsync;
        var chosenPort = await pick(candidates, RememberedSerial);
        // A returned port that is not among the candidates is treated like a cancel.
        var chosen = candidates.FirstOrDefault(p =>
            string.Equals(p.Port, chosenPort, StringComparison.OrdinalIgnoreCase));
        if (chosen is not null)
        {
            _logger.LogInformation(
                "Operator chose programmer {Serial} on {Port} from {Count} candidates",
                chosen.Serial, chosen.Port, candidates.Count);
            RememberSerial(chosen.Serial);
        }
        else
        {
            // Set only when the operator cancels, so the note explains why no programmer is
            // connected despite several being found.
            DetectionNote = $"{candidates.Count} programmers connected — none chosen";
            _logger.LogInformation("Programmer picker cancelled with {Count} candidates present", candidates.Count);
        }
        return chosen;
    }

    private static async Task<string?> ShowPortPickerAsync(
        List<PortInfo> portInfos, string? preselectSerial)
    {
        // May be called off the UI thread: marshal to it.
        return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var dlg = new ProgrammerPickerDialog(
                portInfos.Select(p => (p.Port, p.Serial)).ToList(),
                preselectSerial)
            { Owner = System.Windows.Application.Current.MainWindow };
            // ShowDialog blocks the UI thread until the dialog closes. The awaiting caller resumes
            // afterwards.
            dlg.ShowDialog();
            return dlg.SelectedPort;
        });
    }

    // Remembers the chosen programmer so the picker pre-selects it next time, under
    // %LOCALAPPDATA%. Quiet on failure: losing the preference must never take a session down.
    private sealed record ProgrammerPrefs(string? LastSerial);

    private static string? LoadRememberedSerial()
    {
        try
        {
            if (!File.Exists(PrefsPath))
                return null;
            // A missing file, malformed JSON or a read error all come back as null, that is, no
            // pre-selection.
            return JsonSerializer.Deserialize<ProgrammerPrefs>(File.ReadAllText(PrefsPath))?.LastSerial;
        }
        catch { return null; }
    }

    private void RememberSerial(string? serial)
    {
        // Blank serials and the current value are skipped, so the file is written only when the
        // choice changes.
        if (string.IsNullOrWhiteSpace(serial) || serial == _rememberedSerial) return;
        _rememberedSerial = serial;
        // A set delegate replaces the file write entirely. The in-memory value is updated either
        // way.
        if (PersistRememberedSerial is not null) { PersistRememberedSerial(serial); return; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            File.WriteAllText(PrefsPath, JsonSerializer.Serialize(
                new ProgrammerPrefs(serial), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    internal void SetConnectedState(string? port, string? serial)
    {
        var state = port is null ? ProgrammerConnectionState.Disconnected : ProgrammerConnectionState.Connected;

        lock (_stateLock)
        {
            // The same state on the same port is a no-op. Repeated scans then keep the
            // ConnectionId and the running poll instead of restarting them.
            if (state == ConnectionState && ComPortName == port)
                return;

            ConnectionState = state;
            ComPortName = port;
            CpuSerial = serial;
            VoltageV = null;
            _vppGuard.Rearm(); // a new connection starts with a fresh guard
            // Every connect gets a new id, even on the same port after a disconnect. A disconnect
            // clears it.
            ConnectionId = port is not null ? Guid.NewGuid() : null;
            _voltageTakenAt = null;
        }

        // Polling is started and stopped outside the lock above. Both methods take _stateLock
        // themselves.
        if (port is not null)
            StartVoltagePolling();
        else
            StopVoltagePolling();

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void CheckPhysicalPresence()
    {
        // A firmware update owns the port and may briefly drop it from enumeration.
        if (_firmwareUpdateInProgress) return;
        string? port;
        lock (_stateLock)
        {
            if (ConnectionState != ProgrammerConnectionState.Connected)
                return;
            port = ComPortName;
        }

        if (port is null)
            return;

        try
        {
            if (!ListSerialPorts().Contains(port, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Programmer COM port {Port} is no longer enumerated — treating as unplugged", port);
                SetConnectedState(null, null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Serial-port presence check failed");
        }
    }

    /// <summary>
    /// Applies <see cref="VppIdleGuard"/>'s rule to one fresh voltage reading: when the guard says the
    /// supply is too low (and no flash is active), VPP is powered down. If the command does not reach
    /// the firmware, the guard is rearmed so the next poll tries again.
    /// </summary>
    private async Task MaybeDropVppAsync(int millivolts)
    {
        if (_ecu is null) return;
        // While a flash is active the rail is never touched, whatever the reading.
        if (!_vppGuard.ShouldDrop(millivolts, _flashState?.IsActive ?? false)) return;

        _logger.LogWarning(
            "Harness supply {Millivolts} mV — dropping the VPP rail, which rests at 15 V otherwise",
            millivolts);
        // A false return means the command did not land. Rearming lets the next reading trigger
        // another attempt.
        if (!await _ecu.PowerDownVppAsync())
            _vppGuard.Rearm(); // the command never reached the firmware; try again next poll
    }

    // A scan and a presence check may both change the connection at once: the poll's token source
    // is swapped under the state lock, so one loop runs and each source is disposed once.
    private void StartVoltagePolling()
    {
        lock (_stateLock)
        {
            // Monitor locks are reentrant. Calling StopVoltagePolling while this thread holds
            // _stateLock does not deadlock.
            StopVoltagePolling();
            if (_ecu is null) return;
            _voltageCts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
            _ = PollVoltageAsync(_voltageCts.Token);
        }
    }

    private void StopVoltagePolling()
    {
        lock (_stateLock)
        {
            _voltageCts?.Cancel();
            _voltageCts?.Dispose();
            _voltageCts = null;
        }
    }

    private async Task PollVoltageAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var mv = await _ecu!.GetVoltageMillivoltsAsync(ct);
                NoteVoltageReadRecovered();
                lock (_stateLock)
                {
                    // Decimal division keeps the value exact. For example, 12345 mV becomes 12.345
                    // V.
                    VoltageV = mv / 1000m;
                    _voltageMillivolts = mv;
                    _voltageTakenAt = Stopwatch.GetTimestamp();
                }
                StatusChanged?.Invoke(this, EventArgs.Empty);
                await MaybeDropVppAsync(mv);
                if (FirmwareVersion is null)
                {
                    using var fwCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The short timeout keeps a slow version read from delaying the next voltage
                    // poll by more than half a second.
                    fwCts.CancelAfter(500);
                    try
                    {
                        FirmwareVersion = await _ecu!.GetProgrammerFirmwareVersionAsync(fwCts.Token);
                        if (FirmwareVersion is not null)
                            StatusChanged?.Invoke(this, EventArgs.Empty);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Timed out — the version read is retried on the next voltage poll.
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Firmware version read deferred");
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ProtocolBusyException)
            {
                // Another command held the port; the next poll attempts the read.
                if (ct.IsCancellationRequested) break;
            }
            catch (Exception ex)
            {
                NoteVoltageReadFailed(ex);
                // A read failure may just be the programmer vanishing mid-poll: check presence right away.
                CheckPhysicalPresence();
                if (ct.IsCancellationRequested) break;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Logs failures of the programmer-supply read. The first failure of a run is logged (with its stack
    /// trace unless it is a routine port failure); a run that keeps failing is reported again at most once
    /// per <see cref="VoltageFailureReminder"/>, so a persistent failure stays visible without a warning
    /// every poll.
    /// </summary>
    internal void NoteVoltageReadFailed(Exception ex)
    {
        if (ex is ProtocolBusyException) return; // contention, not a failure
        var now = DateTime.UtcNow;
        // Post-increment: the first failure of a run sees 0 here. Later failures only count up
        // until the reminder interval has passed.
        if (_voltageFailureRun++ == 0)
        {
            _voltageFailureRunStartedUtc = now;
            _voltageFailureLastLoggedUtc = now;
            if (IsRoutinePortFailure(ex))
                _logger.LogWarning("Voltage read failed: {Reason}", ex.Message);
            else
                _logger.LogWarning(ex, "Voltage read failed");
            return;
        }

        // Failures every second from t=0 are logged at t=0. The next entry comes on the first
        // failure at or after t=300 s.
        if (now - _voltageFailureLastLoggedUtc < VoltageFailureReminder)
            return;

        _voltageFailureLastLoggedUtc = now;
        _logger.LogWarning(
            "Still cannot read programmer voltage: {Count} consecutive failures over {Elapsed:F0}s. Last reason: {Reason}",
            _voltageFailureRun, (now - _voltageFailureRunStartedUtc).TotalSeconds, ex.Message);
    }

    /// <summary>Ends the current failure run, logging how many attempts failed and for how long.</summary>
    internal void NoteVoltageReadRecovered()
    {
        if (_voltageFailureRun == 0) return;
        _logger.LogInformation(
            "Programmer voltage readable again after {Count} failed attempt(s) over {Elapsed:F0}s",
            _voltageFailureRun, (DateTime.UtcNow - _voltageFailureRunStartedUtc).TotalSeconds);
        _voltageFailureRun = 0;
    }

    private static bool IsRoutinePortFailure(Exception ex) => ex is InvalidOperationException
        or TimeoutException or UnauthorizedAccessException or IOException;

    public void Dispose()
    {
        // Stops polling before the watcher goes, so no poll outlives the service's resources.
        StopVoltagePolling();
        _watcher?.Dispose();
    }

    /// <summary>The COM/serial view of one WMI PNP device record.</summary>
    internal record PortInfo(string Port, string? Serial);

    /// <summary>
    /// One WMI PNP device record as the service uses it — raw WMI shape, not the
    /// <see cref="PortInfo"/> COM/serial view.
    /// </summary>
    internal record PnpEntity(string? Caption, string? PnpDeviceId);
}
