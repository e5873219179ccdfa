using System.Net;
using System.Net.Http.Json;
using MELVARIO.Desktop.Services.Programmer;
using MELVARIO.Domain.Interfaces;
using MELVARIO.Domain.Models;
using MELVARIO.Shared.Dtos.Firmware;
using MELVARIO.Shared.Ecu;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Debug;
using Microsoft.Extensions.Logging.Abstractions;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Downloads, verifies and flashes programmer firmware, and compares the installed version with the
/// published one. Every check outcome goes through Publish so LastResult and ResultChanged always
/// agree.
/// </summary>
public sealed class FirmwareCheckService : IFirmwareCheckService
{
    private readonly HttpClient _http;
    private readonly IProgrammerStatusService _programmer;
    private readonly IEcuInterface _ecu;
    private readonly ILogger<FirmwareCheckService> _log;

    public event EventHandler<FirmwareCheckResult>? ResultChanged;

    /// <summary>
    /// LastResult is set before the event is raised, so a handler that reads LastResult sees the
    /// result it was notified about.
    /// </summary>
    private FirmwareCheckResult Publish(FirmwareCheckResult result)
    {
        LastResult = result;
        ResultChanged?.Invoke(this, result);
        return result;
    }

    public FirmwareCheckResult LastResult { get; private set; }

    public FirmwareCheckService(
        IHttpClientFactory httpFactory,
        IProgrammerStatusService programmer,
        IEcuInterface ecu,
        ILogger<FirmwareCheckService> log)
    {
        _http = httpFactory.CreateClient("melvario-api");
        _programmer = programmer;
        _ecu = ecu;
        _log = log;
    }

    /// <summary>
    /// Each step that can reject the package runs before BeginFirmwareUpdate, and each rejection
    /// throws InvalidOperationException. Progress runs from 0 to 100.
    /// </summary>
    public async Task UpdateAsync(
        Guid firmwareId,
        string expectedSha256,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        string? expectedVersion = null)
    {
        progress?.Report(0);

        // Without a published checksum there is nothing to verify against, so this stops before
        // anything is downloaded.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            throw new InvalidOperationException(
                "The server did not publish a checksum for this firmware, so the download cannot be verified. " +
                "Update the client or contact Talbetro rather than flashing unverified firmware.");
        }

        byte[] bytes;
        using (var resp = await _http.GetAsync($"api/firmware/{firmwareId}/download", ct))
        {
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Failed to download firmware ({(int)resp.StatusCode}).");

            bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        }
        if (bytes.Length == 0)
            throw new InvalidOperationException("Downloaded firmware package is empty.");

        // Convert.ToHexString gives 64 upper-case hex characters. The published hash is trimmed
        // and compared case-insensitively, so lower-case or padded values still match.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (!hash.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _log.LogError(
                "Firmware {FirmwareId} checksum mismatch: expected {Expected}, got {Actual}",
                firmwareId, expectedSha256, hash);
            throw new InvalidOperationException(
                "The downloaded firmware does not match the checksum Talbetro published for it, so it was NOT flashed. Check your connection and try again.");
        }

        // Decode the package into a complete image (every section the hex file
        // contains, where each one goes) BEFORE touching the bootloader. A
        // malformed package stops here, while the programmer is still running
        // its application — nothing has been erased yet.
        if (!FirmwareBundleDecoder.TryDecode(bytes, out var image, out var decodeError) || image is null)
        {
            _log.LogError("Firmware {FirmwareId} could not be decoded: {Error}", firmwareId, decodeError);
            throw new InvalidOperationException(decodeError);
        }

        // The package declares the version it is. When Talbetro published one it
        // must agree with the bundle; a disagreement means the wrong image was
        // packaged and is worth a warning in the log.
        var declared = image.DeclaredVersion;
        // This only logs a warning and the flash still goes ahead. It is skipped when either side
        // has no version.
        if (declared is not null
            && !string.IsNullOrWhiteSpace(expectedVersion)
            && !declared.Equals(expectedVersion.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(
                "Firmware {FirmwareId} is published as {Published} but the bundle declares {Declared}",
                firmwareId, expectedVersion, declared);
        }

        _log.LogInformation(
            "Firmware {FirmwareId} decoded: {Bytes} bytes for {Target}, start 0x{Start:X8}, staged at 0x{Write:X8} (package was {PackageBytes} bytes)",
            firmwareId, image.Data.Length, image.Target, image.StartAddress, image.WriteAddress, bytes.Length);

        // 0–5 covers download, verify and decode. Device progress p is scaled into 5–100 with
        // integer maths, e.g. p=50 gives 5 + 4750/100 = 52, and p=100 gives 100.
        progress?.Report(5);

        // The finally block releases the update state even when the flash, the wait or the version
        // refresh throws or is cancelled.
        _programmer.BeginFirmwareUpdate();
        try
        {
            await _ecu.UpdateFirmwareAsync(
                image,
                new Progress<int>(p => progress?.Report(5 + p * 95 / 100)),
                ct);
            progress?.Report(100);

            // After the reset the device only becomes reachable again once its
            // application is running, so wait for it to come back up before
            // reading its version.
            await WaitForApplicationAsync(ct);

            await _programmer.RefreshFirmwareVersionAsync(ct);
        }
        finally
        {
            _programmer.EndFirmwareUpdate();
        }

        // This is reached only after a successful update and after EndFirmwareUpdate, so the
        // published result reflects the normal state.
        await CheckAsync(ct);
    }

    /// <summary>
    /// How long to wait, after a successful flash, for the bootloader to hand
    /// over to its application and start answering protocol queries.
    /// </summary>
    internal static TimeSpan ApplicationReturnTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With a 30 s timeout and 500 ms between polls, this gives about 60 attempts.
    /// </summary>
    internal static TimeSpan ApplicationPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Errors are expected while the device reboots, so they are logged at debug level and retried.
    /// Running out of time only logs a warning, because the flash itself has already gone through.
    /// </summary>
    private async Task WaitForApplicationAsync(CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + ApplicationReturnTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var info = await _ecu.GetProgrammerVersionsAsync(ct);
                if (info.AppVersion is not null)
                {
                    _log.LogInformation(
                        "Programmer application is running again after the update, reporting {Version}",
                        info.AppVersion);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch below does not treat it as "not
                // answering yet".
                throw;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Programmer not answering yet while waiting for the application");
            }

            await Task.Delay(ApplicationPollInterval, ct);
        }

        _log.LogWarning(
            "The programmer application did not report a version within {Seconds}s of the update. The firmware went on; the version is unknown until the application runs.",
            ApplicationReturnTimeout.TotalSeconds);
    }

    /// <summary>
    /// Anything that fails inside the request, cancellation included, is published as CheckFailed
    /// instead of being thrown.
    /// </summary>
    public async Task<FirmwareCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var programmerVersion = _programmer.FirmwareVersion;

        // Nothing to compare without a programmer. "Not connected" is its own
        // state rather than a failure, so a disconnected client is not shown an
        // error for something that is not wrong.
        if (programmerVersion is null)
        {
            // The programmer is connected but no version has been read from it. That counts as a
            // failed check, not as a disconnection.
            var state = _programmer.ConnectionState == ProgrammerConnectionState.Connected
                ? FirmwareStatus.CheckFailed
                : FirmwareStatus.ProgrammerNotConnected;
            return Publish(new(state, null, null));
        }

        try
        {
            using var resp = await _http.GetAsync("api/firmware/latest", ct);

            // 404 means "nothing published", which is not an error.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return Publish(new(FirmwareStatus.UpToDate, programmerVersion, null));

            // Any other non-success status throws here and ends up as CheckFailed in the catch
            // below.
            resp.EnsureSuccessStatusCode();

            var dto = await resp.Content.ReadFromJsonAsync<FirmwareLatestDto>(cancellationToken: ct);
            if (dto is null)
                throw new InvalidOperationException("Empty response from firmware/latest");

            // Only a genuine *Mandatory* row forces an update. An advisory row
            // leaves the operator free to keep what they have, and a programmer
            // already on the published version is told so.
            var exactMatch = FirmwareVersionComparison.RequiresExactMatch(dto.IsMandatory, dto.IsRollback);

            var status = FirmwareVersionComparison.NeedsChange(programmerVersion, dto.Version, exactMatch) switch
            {
                true => dto.IsMandatory
                    ? FirmwareStatus.MandatoryUpdateRequired
                    : FirmwareStatus.UpdateAvailable,
                false => FirmwareStatus.UpToDate,

                // Neither version parsed. Saying "update available" here would
                // mean nothing either.
                null => FirmwareStatus.CheckFailed,
            };

            // FirmwareId and Sha256Hash travel with the result so the update flow can download and
            // verify without another request.
            return Publish(new(status, programmerVersion, dto.Version, dto.IsMandatory, dto.ReleaseNotes, dto.FirmwareId, dto.IsRollback, dto.Sha256Hash));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Firmware version check failed");
            return Publish(new(FirmwareStatus.CheckFailed, programmerVersion, null));
        }
    }
}
