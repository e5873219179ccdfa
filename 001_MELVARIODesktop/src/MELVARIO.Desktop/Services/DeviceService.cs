/*
 * Keeps one readiness verdict for the connected programmer and publishes it through StateChanged.
 * Programmer status events and SetSignedIn start ReconcileNowAsync, which registers the CPU serial
 * with the API and records the answer: device id, disabled, owned by another account, or a refusal
 * message. Evaluate then turns that state, the firmware check and the live supply voltage into a
 * readiness and a reason. The serial last registered is remembered, so later status events for the
 * same programmer only refresh readiness instead of registering again.
 */
using System.Net;
using System.Net.Http.Json;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Shared.Dtos.Device;
using MELVARIO.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Registration-first programmer readiness. Watches the programmer status; once an operator is
/// signed in, the connected programmer's CPU serial is registered with (or checked against) the
/// API, and the readiness and its reason are published: no programmer, another account's,
/// disabled, firmware update required, supply not read or out of range, or ready.
/// </summary>
public sealed class DeviceService : IDeviceService
{
    private readonly IProgrammerStatusService _programmer;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IFirmwareCheckService? _firmware;
    private readonly VoltageGateOptions _gate;
    private readonly ILogger<DeviceService> _log;
    /// <summary>
    /// Lets one reconcile run at a time; overlapping triggers queue and each re-checks sign-in and
    /// connection once it gets in.
    /// </summary>
    private readonly SemaphoreSlim _reconcile = new(1, 1);
    private bool _signedIn;
    private string? _registeredSerial;
    private bool _disabled;
    private string? _refusal;

    public DeviceService(IProgrammerStatusService programmer, IHttpClientFactory httpFactory, VoltageGateOptions gate,
        ILogger<DeviceService> log, IFirmwareCheckService? firmware = null)
    {
        _programmer = programmer;
        _httpFactory = httpFactory;
        _gate = gate;
        _log = log;
        _firmware = firmware;
        _programmer.StatusChanged += (_, _) => OnProgrammerChanged();
        if (_firmware is not null) _firmware.ResultChanged += (_, _) => RefreshReadiness();
    }

    public event EventHandler<DeviceStateChangedArgs>? StateChanged;

    public DeviceReadiness CurrentReadiness { get; private set; } = DeviceReadiness.NoDevice;
    public DeviceUnreadyReason CurrentUnreadyReason { get; private set; } = DeviceUnreadyReason.NoDevice;

    /// <summary>
    /// Needs only a registered, own, enabled device; the voltage and firmware-check results play no
    /// part here.
    /// </summary>
    public bool CanFlashFirmware => Connected && ProgrammerDeviceId is not null && !IsForeignOwned && !_disabled;

    public string? DetectionNote => _programmer.DetectionNote;

    public string? RefusalMessage => _refusal;

    public string ConnectedCpuSerial => Connected ? _programmer.CpuSerial ?? "" : "";

    public double? LiveVoltage => _programmer.VoltageV is { } volts ? (double)volts : null;

    /// <summary>
    /// Volts become whole millivolts for the gate, 12.3456 V giving 12346; unlike Evaluate, this
    /// does not look at IsEnabled.
    /// </summary>
    public bool VoltageLow => LiveVoltage is { } v && _gate.Classify((int)Math.Round(v * 1000)) == VoltageBand.Low;

    public string FirmwareVersion => _programmer.FirmwareVersion ?? "";

    public Guid? ProgrammerDeviceId { get; private set; }

    public bool IsForeignOwned { get; private set; }

    public bool DeviceTransferRequested { get; private set; }

    /// <summary>
    /// A programmer counts as connected only once it reports a non-blank CPU serial.
    /// </summary>
    private bool Connected => _programmer.ConnectionState == ProgrammerConnectionState.Connected
        && !string.IsNullOrWhiteSpace(_programmer.CpuSerial);

    public void SetSignedIn(bool signedIn, bool isAdmin = false)
    {
        _signedIn = signedIn;
        // Any sign-in change drops the registration, since it was made for the previous account.
        ClearRegistration();
        // The reconcile is started without awaiting, and it refreshes readiness itself when done.
        if (signedIn) _ = ReconcileNowAsync();
        else RefreshReadiness();
    }

    public async Task ReconcileNowAsync(CancellationToken ct = default)
    {
        await _reconcile.WaitAsync(ct);
        try
        {
            if (_signedIn && Connected)
                await RegisterOrRequestAsync(ct);
        }
        finally
        {
            _reconcile.Release();
        }
        // Runs after the semaphore is released, and also when nothing was registered because the
        // operator is signed out or no programmer is connected.
        RefreshReadiness();
    }

    /// <summary>Registers the connected programmer to the signed-in account, or learns whose it is.</summary>
    public async Task<bool> RegisterOrRequestAsync(CancellationToken ct = default)
    {
        if (!Connected) return false;
        var serial = _programmer.CpuSerial!;
        // A pending transfer survives re-registration only for the same serial; ClearRegistration
        // would otherwise reset the flag.
        var transferRequested = DeviceTransferRequested && _registeredSerial == serial;
        ClearRegistration();
        DeviceTransferRequested = transferRequested;
        try
        {
            using var resp = await _httpFactory.CreateClient("melvario-api").PostAsJsonAsync("api/v1/devices/register",
                new RegisterDeviceRequest(serial, FirmwareVersion), ct);
            // The serial is recorded once the API has answered, refusal or not, so status events
            // do not retry it; a thrown failure resets it to null so the next event retries.
            _registeredSerial = serial;
            if (resp.IsSuccessStatusCode)
            {
                var registered = await resp.Content.ReadFromJsonAsync<RegisterDeviceResponse>(ct);
                ProgrammerDeviceId = registered?.ProgrammerDeviceId;
                // A registered but inactive device still yields an id and true, yet Evaluate
                // reports it as Disabled.
                _disabled = registered is { IsActive: false };
                return ProgrammerDeviceId is not null;
            }
            if (resp.StatusCode == HttpStatusCode.Conflict)
                IsForeignOwned = true;
            else if (resp.StatusCode == HttpStatusCode.Forbidden)
                _disabled = true;
            // A 409 keeps no message, since the foreign-owned reason speaks for itself; other
            // refusals take the API's message or a fallback such as "(500)".
            _refusal = resp.StatusCode == HttpStatusCode.Conflict ? null
                : await ApiErrorReader.MessageAsync(resp, $"The programmer was not accepted ({(int)resp.StatusCode}).");
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Programmer registration failed");
            _registeredSerial = null;
            return false;
        }
    }

    public async Task<DeviceTransferRequestOutcome> RequestDeviceTransferAsync(CancellationToken ct = default)
    {
        if (!IsForeignOwned) return new(DeviceTransferRequestResult.NotForeignOwned);
        if (DeviceTransferRequested) return new(DeviceTransferRequestResult.AlreadyPending);
        using var resp = await _httpFactory.CreateClient("melvario-api").PostAsJsonAsync("api/v1/devices/transfer-request",
            new RequestDeviceTransferRequest(ConnectedCpuSerial), ct);
        var error = resp.IsSuccessStatusCode ? null : await ApiErrorReader.MessageAsync(resp, $"The server answered {(int)resp.StatusCode}.");
        // A 409 whose message contains "already pending" counts as AlreadyPending; any other
        // failure is Failed and returns the error text.
        var result = resp.IsSuccessStatusCode ? DeviceTransferRequestResult.Requested
            : resp.StatusCode == HttpStatusCode.Conflict && error!.Contains("already pending", StringComparison.OrdinalIgnoreCase)
                ? DeviceTransferRequestResult.AlreadyPending
                : DeviceTransferRequestResult.Failed;
        // The flag is only ever set here; ClearRegistration is what resets it.
        DeviceTransferRequested |= result is DeviceTransferRequestResult.Requested or DeviceTransferRequestResult.AlreadyPending;
        RefreshReadiness();
        return new(result, result == DeviceTransferRequestResult.Failed ? error : null);
    }

    /// <summary>
    /// A null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MyDeviceDto>> GetMyDevicesAsync(CancellationToken ct = default) =>
        await _httpFactory.CreateClient("melvario-api").GetFromJsonAsync<List<MyDeviceDto>>("api/v1/devices/mine", ct) ?? [];

    public void RefreshReadiness()
    {
        (CurrentReadiness, CurrentUnreadyReason) = Evaluate();
        // The event carries the raw CPU serial even when the programmer is not counted as
        // connected.
        StateChanged?.Invoke(this, new DeviceStateChangedArgs(CurrentReadiness, _programmer.CpuSerial, LiveVoltage, _programmer.FirmwareVersion));
    }

    private (DeviceReadiness, DeviceUnreadyReason) Evaluate()
    {
        if (!Connected) return (DeviceReadiness.NoDevice, DeviceUnreadyReason.NoDevice);
        if (_disabled) return (DeviceReadiness.Disabled, DeviceUnreadyReason.Disabled);
        if (IsForeignOwned) return (DeviceReadiness.Attention, DeviceUnreadyReason.ForeignOwned);
        // The checks run in a fixed order and the first that fails decides: a foreign-owned device
        // reports ForeignOwned even when the operator is signed out.
        if (!_signedIn || ProgrammerDeviceId is null) return (DeviceReadiness.Attention, DeviceUnreadyReason.Unavailable);
        if (_firmware?.LastResult?.Status == FirmwareStatus.MandatoryUpdateRequired)
            return (DeviceReadiness.Attention, DeviceUnreadyReason.FirmwareUpdateRequired);
        // An unread supply blocks readiness even when the voltage gate is disabled.
        if (LiveVoltage is not { } volts) return (DeviceReadiness.Attention, DeviceUnreadyReason.VoltageUnknown);
        if (_gate.IsEnabled && _gate.Classify((int)Math.Round(volts * 1000)) == VoltageBand.OutOfRange)
            return (DeviceReadiness.Attention, DeviceUnreadyReason.VoltageOutOfRange);
        return (DeviceReadiness.Ready, DeviceUnreadyReason.None);
    }

    private void OnProgrammerChanged()
    {
        // Registers again only when the connected serial differs from the last one registered,
        // such as after swapping programmers.
        if (Connected && _signedIn && _registeredSerial != _programmer.CpuSerial) _ = ReconcileNowAsync();
        else RefreshReadiness();
    }

    private void ClearRegistration()
    {
        _registeredSerial = null;
        ProgrammerDeviceId = null;
        IsForeignOwned = false;
        DeviceTransferRequested = false;
        _disabled = false;
        _refusal = null;
    }
}
