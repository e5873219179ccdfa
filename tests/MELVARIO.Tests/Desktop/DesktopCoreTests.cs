/*
 * Exercises desktop services that run without the API host: encrypted file logging, the debug
 * bundle, the per-category log policy, correlation ids on outgoing requests, licence identity
 * injection and checksums in ECU images, flash outcome and state, the supply preflight, and
 * programmer blocks over an in-memory stack. The programmer test swaps the static
 * ProgrammerComms.Protocol, so it sits in the "Programmer" collection, whose tests xUnit does not
 * run in parallel with each other.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DiagProtocol;
using MELVARIO.Desktop.Services;
using MELVARIO.Desktop.Services.Ecu;
using MELVARIO.Desktop.Services.Ecu.Programmer;
using MELVARIO.Desktop.Services.Logging;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ProgrammerDevice;
using Xunit;

namespace MELVARIO.Tests.Desktop;

public class LoggingPipelineTests
{
    [Fact]
    public async Task File_log_is_written_encrypted_and_opens_with_the_private_key()
    {
        // Stands for the log recipient: only its public key, as base64 SubjectPublicKeyInfo, goes
        // to the encryptor, and the private half opens the file later.
        using var recipient = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(recipient.PublicKey.ExportSubjectPublicKeyInfo());
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Minimum level Warning with no extra categories; the assertions show the flash service's
        // debug line is still written while the view model's debug line is not.
        using (var provider = new FileLoggerProvider(dir, new LogEncryptor(spki, "test", allowDevKeyFallback: false),
                   DebugLogPolicy.FromConfiguration("Warning", null)))
        {
            provider.CreateLogger("MELVARIO.Desktop.Services.FlashService").LogDebug("verbose flash line");
            provider.CreateLogger("MELVARIO.Desktop.ViewModels.MainViewModel").LogDebug("quiet ui line");
            provider.CreateLogger("MELVARIO.Desktop.ViewModels.MainViewModel").LogWarning("ui warning");
        }

        var raw = await File.ReadAllTextAsync(Path.Combine(dir, FileLoggerProvider.ActiveFileName));
        // The plaintext is absent from the raw file, which shows the content is encrypted on disk.
        Assert.DoesNotContain("verbose flash line", raw);
        var lines = new List<string>();
        // For each segment header the callback rebuilds the ephemeral public key from
        // WrappedKeyBase64 and derives the ECDH shared secret with the recipient's private key,
        // hashed with SHA-256; the lines decrypt when this matches the key the encryptor derived.
        await foreach (var line in LogEnvelopeReader.ReadLinesAsync(new MemoryStream(Encoding.UTF8.GetBytes(raw)), (header, ct) =>
                       {
                           using var ephemeral = ECDiffieHellman.Create();
                           ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(header.WrappedKeyBase64), out _);
                           return ValueTask.FromResult<byte[]?>(recipient.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256));
                       }))
        {
            Assert.False(line.DecryptFailed);
            lines.Add(line.Text);
        }
        Assert.Contains(lines, l => l.Contains("verbose flash line"));
        Assert.Contains(lines, l => l.Contains("ui warning"));
        // The filtered debug line is absent even after decryption, so the policy drops it before
        // anything is written.
        Assert.DoesNotContain(lines, l => l.Contains("quiet ui line"));
    }

    [Fact]
    public async Task Debug_bundle_zips_the_logs_that_cover_the_window()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        using (var provider = new FileLoggerProvider(dir, new LogEncryptor(), DebugLogPolicy.FromConfiguration("Information", null)))
            provider.CreateLogger("MELVARIO.Desktop.Services.FlashService").LogWarning("flash line");

        var bundler = new DebugLogBundler(NullLogger<DebugLogBundler>.Instance, dir);
        var bundle = await bundler.CreateAsync(since);
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(bundle!.Content));
        Assert.Equal(FileLoggerProvider.ActiveFileName, Assert.Single(zip.Entries).Name);
        // A window starting a minute in the future covers no log, and the bundler then returns
        // null rather than a zip.
        Assert.Null(await bundler.CreateAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public void Without_a_key_outside_development_encryption_is_off_and_says_why()
    {
        // No key and no development fallback leaves encryption off with a reason; the
        // parameterless constructor, by contrast, comes up enabled.
        var off = new LogEncryptor(null, null, allowDevKeyFallback: false);
        Assert.False(off.IsEnabled);
        Assert.Contains("DEVELOPMENT key is refused", off.DisabledReason);
        Assert.True(new LogEncryptor().IsEnabled);
        Assert.Throws<InvalidOperationException>(() => off.BeginSegment());
    }

    [Fact]
    public void Debug_log_policy_reads_its_settings()
    {
        var policy = DebugLogPolicy.FromConfiguration("Error", ["MELVARIO.Desktop.Services.Auth"]);
        // The listed Auth prefix lets a category under it log at Debug even though the minimum is
        // Error, while an unlisted DllEcuInterface warning falls below Error.
        Assert.True(policy.IsEnabled("MELVARIO.Desktop.Services.Auth.SessionGuard", LogLevel.Debug));
        Assert.False(policy.IsEnabled("MELVARIO.Desktop.Services.Ecu.DllEcuInterface", LogLevel.Warning));
        // An unreadable level still leaves DllEcuInterface debug on, but turns off Information for
        // the unlisted category Other.
        var fallback = DebugLogPolicy.FromConfiguration("nonsense", null);
        Assert.True(fallback.IsEnabled("MELVARIO.Desktop.Services.Ecu.DllEcuInterface", LogLevel.Debug));
        Assert.False(fallback.IsEnabled("Other", LogLevel.Information));
    }
}

public class CorrelationTests
{
    private sealed class Capture : HttpMessageHandler
    {
        public List<string> Ids { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // HttpHeaders.GetValues throws when the header is missing, so any request reaching
            // here without a correlation id fails the test.
            Ids.AddRange(request.Headers.GetValues(OperationCorrelation.HeaderName));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }

    [Fact]
    public async Task Requests_inside_an_operation_share_its_id_and_others_get_their_own()
    {
        var capture = new Capture();
        var http = new HttpClient(new CorrelationIdHandler(NullLogger<CorrelationIdHandler>.Instance) { InnerHandler = capture });
        string id;
        using (OperationCorrelation.Begin())
        {
            id = OperationCorrelation.Current!;
            await http.GetAsync("http://127.0.0.1/a");
            var preset = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/b");
            // This request already carries a stale id; the assertion below shows it goes out with
            // the operation's id alone.
            preset.Headers.Add(OperationCorrelation.HeaderName, "stale");
            await http.SendAsync(preset);
        }
        Assert.Null(OperationCorrelation.Current);
        await http.GetAsync("http://127.0.0.1/c");

        Assert.Equal([id, id], capture.Ids.Take(2));
        Assert.NotEqual(id, capture.Ids[2]);
        // Outside any operation the handler creates its own id, 32 characters long and different
        // from the operation's.
        Assert.Equal(32, capture.Ids[2].Length);
    }
}

public class BinAndChecksumTests
{
    [Fact]
    public void PrepareLicensedBin_injects_the_identity_and_stamps_the_checksum()
    {
        var bin = Enumerable.Repeat((byte)0xFF, 524288).ToArray();
        var key = Guid.NewGuid();
        var audit = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        var alnovex = new string('a', 32);
        // Checksum type 1; the inspection below finds no mismatch, so the checksum matches the
        // image after the key, audit block and Alnovex key are written.
        BinManipulator.PrepareLicensedBin(bin, key, audit, checksumType: 1, alnovex);

        Assert.Equal(LicenceKeyCodec.ToChipHex(key), BinManipulator.GetLicenceKeyHex(bin));
        Assert.Equal(Convert.ToHexString(audit).ToLowerInvariant(), BinManipulator.GetAuditBlockHex(bin));
        Assert.Equal(alnovex, BinManipulator.GetAlnovexKeyHex(bin));
        Assert.False(DirectWriteChecksum.Inspect(bin, 1).Mismatch);

        // With a map from base id 0x3F000, the key can be read back from the 96 bytes starting at
        // that offset.
        var map = BinRegionMap.FromMelvarioBaseId(0x3F000, bin.Length);
        BinManipulator.InjectLicenceKey(bin, key, map);
        Assert.Equal(LicenceKeyCodec.ToChipHex(key), BinManipulator.LicenceKeyHexFromMelvarioBlock(bin.AsSpan(0x3F000, 96)));
        // Without a checksum type, preparation is refused, and a 10-byte audit block is rejected
        // as an argument.
        Assert.Throws<InvalidOperationException>(() => BinManipulator.PrepareLicensedBin(bin, key, audit, null));
        Assert.Throws<ArgumentException>(() => BinManipulator.InjectAuditBlock(bin, new byte[10]));
    }

    [Fact]
    public void Direct_write_checksum_finds_a_mismatch_only_for_a_known_type()
    {
        var bin = new byte[1024];
        // One nonzero byte in a zeroed kilobyte is enough for type 1 to report a mismatch, whose
        // question shows the value as 0x00000007.
        bin[3] = 7;
        var mismatch = DirectWriteChecksum.Inspect(bin, 1);
        Assert.True(mismatch.Mismatch);
        Assert.Contains("0x00000007", mismatch.MismatchQuestion("tune.bin"));
        // An unknown type 99 and a 3-byte image are both reported as not checkable rather than as
        // mismatches.
        Assert.False(DirectWriteChecksum.Inspect(bin, 99).Checkable);
        Assert.False(DirectWriteChecksum.Inspect(new byte[3], 1).Checkable);
        YamahaBinChecksum.Stamp(bin, 1);
        Assert.False(DirectWriteChecksum.Inspect(bin, 1).Mismatch);
    }
}

public class FlashStateAndPreflightTests
{
    [Fact]
    public async Task FlashOutcome_rebadges_an_unrequested_cancel_as_an_interruption()
    {
        using var operatorCancel = new CancellationTokenSource();
        // CaptureAsync returns the exception instead of throwing it; a cancellation that the
        // operator's token did not ask for comes back as FlashInterruptedException.
        var interrupted = await FlashOutcome.CaptureAsync(_ => throw new OperationCanceledException(), operatorCancel.Token);
        Assert.IsType<FlashInterruptedException>(interrupted);
        operatorCancel.Cancel();
        // Once the operator's token is cancelled, the same exception is returned as a plain
        // OperationCanceledException, and a run that completes returns null.
        var cancelled = await FlashOutcome.CaptureAsync(_ => throw new OperationCanceledException(), operatorCancel.Token);
        Assert.IsType<OperationCanceledException>(cancelled);
        Assert.Null(await FlashOutcome.CaptureAsync(_ => Task.CompletedTask, CancellationToken.None));
    }

    [Fact]
    public void Flash_state_is_busy_until_the_outermost_operation_ends()
    {
        var state = new EcuFlashStateService();
        var changes = 0;
        state.StateChanged += (_, _) => changes++;
        var device = Guid.NewGuid();
        state.Begin();
        state.Describe("Write", device, null);
        state.Begin();
        // A null device keeps the one described earlier, while Guid.Empty is a value and replaces
        // the third field, as Current shows.
        state.Describe("Verify", null, Guid.Empty);
        Assert.Equal(new ActiveEcuOperation("Verify", device, Guid.Empty), state.Current);
        state.End();
        Assert.True(state.IsActive);
        state.End();
        Assert.False(state.IsActive);
        Assert.Null(state.Current);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Write_preflight_reports_a_supply_outside_the_gate()
    {
        var gate = new VoltageGateOptions { MinMillivolts = 11500, MaxMillivolts = 15000 };
        // 10.2 V is 10200 mV, under the 11500 mV minimum, giving the single problem, whose text
        // formats the bounds as 11.5 V and 15.0 V.
        Assert.Contains("between 11.5 V and 15.0 V", Assert.Single(new WritePreflight(() => 10.2, gate).Problems()));
        Assert.Empty(new WritePreflight(() => 12.8, gate).Problems());
        Assert.Empty(new WritePreflight(() => null, gate).Problems());
        Assert.Empty(new WritePreflight(() => 10.2, new VoltageGateOptions { IsEnabled = false }).Problems());
        // 11800 mV passes the gate's minimum yet is classified Low.
        Assert.Equal(VoltageBand.Low, gate.Classify(11800));
    }
}

[Collection("Programmer")]
public class ProgrammerBlockTests
{
    [Fact]
    public void UComms_blocks_read_and_write_the_programmer_through_the_stack()
    {
        var device = new ProgrammerStandIn { SupplyMillivolts = 13100 };
        var proto = new UT_Protocol_Basic { phy = new MemoryPhy(device), dll = new UT_DLL_V2_3(), service = new UT_Service_32Bit() };
        proto.service.SetAESKey(new byte[16]);
        proto.Open("memory");
        // UCommsMsg calls go through this static protocol; the finally block puts UT_Default back
        // so later tests do not talk to this stack.
        ProgrammerComms.Protocol = proto;
        try
        {
            Assert.True(UCommsMsg.BoardStatusGet());
            Assert.Equal(13100, UCommsMsg.boardStatus.v_in_mV);
            Assert.True(UCommsMsg.DisplayLine3Set("Detecting"));
            Assert.Equal("Detecting", Encoding.ASCII.GetString(device.Memory[0x70100300]).TrimEnd('\0'));
            Assert.True(UCommsMsg.VersionBlockGet());
            Assert.Equal("PROG", UCommsMsg.versionBlock.ApplicationName);
        }
        finally
        {
            ProgrammerComms.Protocol = new UT_Default();
        }
    }
}
