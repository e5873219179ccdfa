/*
 * Unit tests for the shared library, grouped by area: encrypted log envelopes, byte and JSON
 * codecs, paged HTTP reads, display and validation rules, and ECU bin layout, checksum and
 * firmware-version rules. Each test builds its inputs in memory and asserts on return values, so
 * no test needs a network, file or database. The log tests set up an ECDH recipient, write
 * protected lines, then read them back through a key resolver.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;
using MELVARIO.Shared.Events;
using MELVARIO.Shared.Http;
using MELVARIO.Shared.Import;
using MELVARIO.Shared.Logging;
using MELVARIO.Shared.Privacy;
using MELVARIO.Shared.Time;
using MELVARIO.Shared.Validation;
using MELVARIO.Shared.Validators;
using Xunit;

namespace MELVARIO.Tests.SharedDomain;

public class LogEnvelopeTests
{
    [Fact]
    public async Task Written_segment_reads_back_and_a_tampered_line_is_unreadable()
    {
        // The recipient key pair stands in for the log reader's owner; the writer is given only
        // its public key.
        using var recipient = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var writer = LogEnvelopeWriter.Create(recipient.PublicKey, "test-key");
        Assert.True(LogEnvelopeFormat.LooksLikeHeader(writer.HeaderLine));
        var first = writer.Protect("flash started");
        // Protecting the same text twice must give different output, so the encryption is
        // randomised per line.
        Assert.NotEqual(first, writer.Protect("flash started"));
        var tampered = Convert.FromBase64String(writer.Protect("secret"));
        // Flipping one bit in byte 14 of a decoded protected line must make the reader report it
        // as unreadable rather than throw.
        tampered[14] ^= 1;
        var log = string.Join("\n", "plain before", writer.HeaderLine, first, Convert.ToBase64String(tampered));

        // The resolver rebuilds the content key as the SHA-256 hashed ECDH secret between the
        // recipient's private key and the ephemeral public key carried in the header. The test
        // passes only if the writer derives its key the same way.
        LogContentKeyResolver resolve = (header, ct) =>
        {
            // The default curve does not matter because importing the header's public key replaces
            // the generated key.
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(header.WrappedKeyBase64), out _);
            return ValueTask.FromResult<byte[]?>(recipient.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256));
        };
        var lines = new List<LogLine>();
        await foreach (var line in LogEnvelopeReader.ReadLinesAsync(new MemoryStream(Encoding.UTF8.GetBytes(log)), resolve))
            lines.Add(line);

        // The header line yields no entry of its own, and a line before any header comes back as
        // cleartext.
        Assert.Equal([LogLine.Cleartext("plain before"), LogLine.Opened("flash started"), LogLine.Unreadable()], lines);
    }

    [Fact]
    public async Task A_segment_without_a_key_is_warned_about_and_its_lines_are_unreadable()
    {
        using var recipient = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var writer = LogEnvelopeWriter.Create(recipient.PublicKey, "other");
        var warnings = new List<string>();
        var log = writer.HeaderLine + "\n" + writer.Protect("x");
        var lines = new List<LogLine>();
        // A resolver that returns null simulates a missing key, so the segment's lines must come
        // back unreadable.
        await foreach (var line in LogEnvelopeReader.ReadLinesAsync(
                           new MemoryStream(Encoding.UTF8.GetBytes(log)), (_, _) => ValueTask.FromResult<byte[]?>(null), warnings.Add))
            lines.Add(line);
        Assert.Equal([LogLine.Unreadable()], lines);
        // Exactly one warning is expected, and it must name the header's key id "other".
        Assert.Contains("other", Assert.Single(warnings));
    }
}

public class CodecTests
{
    [Fact]
    public void BinGuidCodec_writes_big_endian_and_refuses_a_wrong_length()
    {
        var guid = Guid.Parse("7954DA26-3CE9-6F47-9D15-A202B4B2FC63");
        var bytes = BinGuidCodec.ToChipBytes(guid);
        // The first six bytes follow the order of the GUID text, unlike Guid.ToByteArray, which
        // reverses its first three groups.
        Assert.Equal(new byte[] { 0x79, 0x54, 0xDA, 0x26, 0x3C, 0xE9 }, bytes[..6]);
        Assert.True(BinGuidCodec.TryFromChipBytes(bytes, out var back));
        Assert.Equal(guid, back);
        // Anything but 16 bytes is refused; 15 bytes fail here.
        Assert.False(BinGuidCodec.TryFromChipBytes(bytes[..15], out _));
    }

    [Fact]
    public void LicenceKeyCodec_round_trips_chip_hex_and_refuses_bad_hex()
    {
        var key = Guid.NewGuid();
        var hex = LicenceKeyCodec.ToChipHex(key);
        // Chip hex is 32 lowercase hex characters; a 31-character string or non-hex letters are
        // refused.
        Assert.Equal(32, hex.Length);
        Assert.Equal(hex.ToLowerInvariant(), hex);
        Assert.True(LicenceKeyCodec.TryFromChipHex(hex, out var back));
        Assert.Equal(key, back);
        Assert.False(LicenceKeyCodec.TryFromChipHex(hex[..31], out _));
        Assert.False(LicenceKeyCodec.TryFromChipHex(new string('z', 32), out _));
    }

    [Fact]
    public void SnakeCaseEnumConverter_writes_snake_case_reads_numbers_and_refuses_unknown_names()
    {
        Assert.Equal("\"lost_record\"", JsonSerializer.Serialize(EcuStatus.LostRecord));
        Assert.Equal(EcuStatus.LostRecord, JsonSerializer.Deserialize<EcuStatus>("\"lost_record\""));
        // Reading accepts the enum's numeric value as well as its snake_case name.
        Assert.Equal(EcuStatus.LostRecord, JsonSerializer.Deserialize<EcuStatus>("2"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<EcuStatus>("\"not_a_value\""));
    }

    [Fact]
    public void ProtocolParametersCodec_round_trips_the_seed_and_refuses_bad_geometry()
    {
        Assert.True(ProtocolParametersCodec.TryParse(ProtocolParameterSeed.Yamaha512kJson, out var p, out _));
        Assert.Equal(ProtocolParameterSeed.Yamaha512kBinSize, p!.BinSizeBytes);
        Assert.Equal(new BinRegionSpec(160, 16), p.Regions!.LicenceKey);
        Assert.True(ProtocolParametersCodec.TryParse(ProtocolParameterSeed.YamahaDiagJson, out var diag, out _));
        Assert.Null(diag!.Regions);
        Assert.Equal(ProtocolParameterSeed.DetectionMarkers, diag.Detection!.Markers);

        // Shrinking binSizeBytes to 100 leaves the seeded regions past the end of the bin, which
        // must be reported as an error.
        var past = ProtocolParameterSeed.Yamaha512kJson.Replace("524288", "100");
        Assert.False(ProtocolParametersCodec.TryParse(past, out _, out var error));
        Assert.Contains("exceeds binSizeBytes", error);
        // Dropping one character from a detection marker must fail because markers have a required
        // exact length.
        var marker = ProtocolParameterSeed.YamahaDiagJson.Replace("8591A", "8591");
        Assert.False(ProtocolParametersCodec.TryParse(marker, out _, out error));
        Assert.Contains("exactly", error);
        Assert.False(ProtocolParametersCodec.TryParse("{not json", out _, out _));
    }
}

public class PagedHttpTests
{
    private sealed record Page(IReadOnlyList<int> Items, int Total);

    /// <summary>
    /// Serves page N as the numbers from (N-1)*pageSize upward, cut at total. With total 5 and size
    /// 2, pages 1 to 3 return [0,1], [2,3] and [4].
    /// </summary>
    private sealed class PagesHandler(int total, int pageSize) : HttpMessageHandler
    {
        /// <summary>
        /// Counts calls so the tests can prove the pager stops without extra requests.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            // Takes the page number from whatever follows the first '=' in the query, which
            // matches the "list?page={p}" template.
            var page = int.Parse(request.RequestUri!.Query.Split('=')[1]);
            var items = Enumerable.Range((page - 1) * pageSize, pageSize).Where(i => i < total).ToArray();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { items, total }), Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact]
    public async Task Reads_every_page_until_the_total()
    {
        var handler = new PagesHandler(total: 5, pageSize: 2);
        var http = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") };
        var all = await http.GetAllPagesAsync<Page, int>(p => $"list?page={p}", p => p.Items, p => p.Total);
        Assert.Equal([0, 1, 2, 3, 4], all);
        // Three requests prove paging starts at page 1 and stops once five items are collected,
        // without asking for an empty page 4.
        Assert.Equal(3, handler.Requests);
    }

    [Fact]
    public async Task Stops_at_an_empty_page_even_when_the_total_says_more()
    {
        var handler = new PagesHandler(total: 0, pageSize: 2);
        var http = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") };
        // The total callback claims 99 items, but the empty first page must end paging after one
        // request.
        var all = await http.GetAllPagesAsync<Page, int>(p => $"list?page={p}", p => p.Items, _ => 99);
        Assert.Empty(all);
        Assert.Equal(1, handler.Requests);
    }
}

public class PlatformRuleTests
{
    [Fact]
    public void TimeDisplay_shows_Sydney_time_with_its_zone()
    {
        // Invariant culture keeps the English month abbreviations fixed whatever machine runs the
        // test.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Midnight UTC in January is 11:00 in Sydney daylight time (UTC+11); in July it is 10:00
        // standard time (UTC+10).
        Assert.Equal("15 Jan 2024 11:00 AEDT", new DateTimeOffset(2024, 1, 15, 0, 0, 0, TimeSpan.Zero).ToAus());
        Assert.Equal("15 Jul 2024 10:00 AEST", new DateTimeOffset(2024, 7, 15, 0, 0, 0, TimeSpan.Zero).ToAus());
        Assert.Equal("—", ((DateTimeOffset?)null).ToAus());
    }

    [Fact]
    public void EmailRules_checks_the_shape()
    {
        Assert.True(EmailRules.IsValid("a@b.co"));
        // Each bad address is passed as the assertion message so a failure shows which shape was
        // accepted. The last one is 255 characters long, testing the length limit.
        foreach (var bad in new[] { "", "a@b", "a@@b.co", "a@.b.co", "a b@c.co", "@b.co", new string('a', 250) + "@b.co" })
            Assert.False(EmailRules.IsValid(bad), bad);
    }

    [Fact]
    public void ErasedAccount_tombstones_and_displays()
    {
        var id = Guid.NewGuid();
        var tomb = ErasedAccount.TombstoneEmail(id);
        Assert.Equal($"erased+{id:N}@erased.invalid", tomb);
        // Tombstone detection must ignore case.
        Assert.True(ErasedAccount.IsTombstone(tomb.ToUpperInvariant()));
        // A tombstone email wins over stored names. With a real email, blank names fall back to
        // the email.
        Assert.Equal("Erased account", ErasedAccount.Display("Ann", "Lee", tomb));
        Assert.Equal("Ann Lee", ErasedAccount.Display("Ann", "Lee", "ann@x.com"));
        Assert.Equal("ann@x.com", ErasedAccount.Display("", "", "ann@x.com"));
    }

    [Fact]
    public void Validators_check_only_supplied_fields()
    {
        var account = new UpdateAccountRequestValidator();
        // Null fields are skipped, so only the supplied role is checked: "Dealer" passes and
        // "installer" fails.
        Assert.True(account.Validate(new UpdateAccountRequest(null, null, null, null, "Dealer", null, null)).IsValid);
        Assert.False(account.Validate(new UpdateAccountRequest(null, null, null, null, "installer", null, null)).IsValid);
        Assert.False(account.Validate(new UpdateAccountRequest("", null, null, null, null, -1, null)).IsValid);

        var model = new UpdateEcuModelRequestValidator();
        Assert.True(model.Validate(new UpdateEcuModelRequest(null!, null, null, null, null, null, null, null, null, null)).IsValid);
        var badModel = model.Validate(new UpdateEcuModelRequest("M1", null, Guid.Empty, null, 0, null, null, null, null, null));
        // An empty Guid and a zero value each add one error; the other null fields add none.
        Assert.Equal(2, badModel.Errors.Count);

        var engine = new UpdateEngineRequestValidator();
        Assert.False(engine.Validate(new UpdateEngineRequest("V4", null, -1, null)).IsValid);
        Assert.True(engine.Validate(new UpdateEngineRequest("V4", "Yamaha", 4, 1800)).IsValid);
    }

    [Fact]
    public void Import_column_maps_name_what_they_do_not_read()
    {
        // Unread returns null when every column is read; otherwise it returns a message explaining
        // each ignored column.
        var tune = TuneVariantImportColumns.Unread(["ecu_model", "is_stock"])!;
        Assert.Contains("'is_stock' is replaced by variant_type: " + TuneVariantTypes.Listed, tune);
        // Supplying both comments and description is reported with advice to keep one.
        Assert.Contains("keep one", TuneVariantImportColumns.Unread(["comments", "description"]));
        Assert.Null(TuneVariantImportColumns.Unread(TuneVariantImportColumns.Template));

        Assert.Null(EcuModelImportColumns.UnreadIdentityColumns(EcuModelImportColumns.Identity));
        // Picks a programmer-config column that is not an identity column, so the message must
        // point to the programmer-config template number.
        var misplaced = EcuModelImportColumns.UnreadIdentityColumns([EcuModelImportColumns.ProgrammerConfig.First(c => !EcuModelImportColumns.Identity.Contains(c))])!;
        Assert.Contains("template " + EcuModelImportColumns.ProgrammerConfigTemplateNumber, misplaced);

        Assert.Null(BinManifestColumns.Unread(BinManifestColumns.Read));
        Assert.Contains("'colour'", BinManifestColumns.Unread(["file", "colour"]));
    }

    [Fact]
    public void Activity_event_catalogue_is_sorted_distinct_and_covers_what_the_desktop_emits()
    {
        var all = ActivityEvents.All;
        // The catalogue must already be distinct and in ordinal order, not just contain the right
        // names.
        Assert.Equal(all.Distinct().OrderBy(e => e, StringComparer.Ordinal), all);
        Assert.Equal("Flash written", ActivityEvents.Describe("flash_written"));
        Assert.Subset(all.ToHashSet(), ActivityEventEmission.NotYetEmitted.ToHashSet());
        Assert.Subset(all.ToHashSet(), new HashSet<string> { "rts_started", "flash_written" });
        // No event may be listed as both emitted and not yet emitted.
        Assert.DoesNotContain(ActivityEventEmission.Emitted, ActivityEventEmission.NotYetEmitted.Contains);
    }
}

public class EcuBinRuleTests
{
    [Fact]
    public void BinRegionMap_counts_back_from_the_end_or_starts_at_the_melvario_block()
    {
        // For a 524288-byte bin the regions count back from the end: 524096 is end minus 192, and
        // 524128 is end minus 160. That matches the seeded licence-key region of 16 bytes at 160
        // from the end.
        Assert.Equal(new BinRegionMap(524096, 524128, 524144, 524160), BinRegionMap.ForBinLength(524288));
        // With a base id, the three later offsets start at the base and step by 0x10. The first
        // offset stays counted from the end.
        Assert.Equal(new BinRegionMap(524096, 0x3F000, 0x3F010, 0x3F020), BinRegionMap.FromMelvarioBaseId(0x3F000, 524288));
        // The conventional layout agrees with the seeded protocol layout.
        var seed = ProtocolParameterSeed.Yamaha512k().Regions!;
        Assert.Equal(524288 - seed.AuditBlock.OffsetFromEnd, BinRegionMap.ForBinLength(524288).Audit);
    }

    [Fact]
    public void Identity_regions_are_named_when_not_blank_and_skipped_by_the_body_compare()
    {
        // A bin of all 0xFF bytes counts as blank, so no identity region is named.
        var stock = Enumerable.Repeat((byte)0xFF, 4096).ToArray();
        Assert.Empty(BinIdentityRegions.Inspect(stock));
        var map = BinRegionMap.ForBinLength(stock.Length);
        var used = (byte[])stock.Clone();
        used[map.Key] = 0x12;
        // Changing the byte 63 past the audit start must mark the audit block as used.
        used[map.Audit + 63] = 0x00;
        Assert.Equal(["licence key", "audit block"], BinIdentityRegions.Inspect(used));

        // The length-derived mask skips the identity bytes, so the bodies match. With no mask
        // every byte is compared and they differ.
        Assert.True(VerifyMask.BodyMatches(stock, used, VerifyMask.Regions(stock.Length, null)));
        Assert.False(VerifyMask.BodyMatches(stock, used, null));
        // Byte 10 lies outside the identity regions, so a change there must still break the masked
        // compare.
        used[10] = 0;
        Assert.False(VerifyMask.BodyMatches(stock, used, VerifyMask.Regions(stock.Length, map)));
    }

    [Fact]
    public void Checksum_stamp_then_read_agrees_and_a_changed_byte_breaks_it()
    {
        // The bin holds 0 to 255 repeated four times, so the checksum covers varied data.
        var bin = Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray();
        foreach (var type in new[] { 1, 2 })
        {
            YamahaBinChecksum.Stamp(bin, type);
            Assert.Equal(YamahaBinChecksum.Compute(bin, type), YamahaBinChecksum.ReadStored(bin));
        }
        bin[0] ^= 0xFF;
        // The type 2 stamp was written last, so flipping byte 0 must make the stored value
        // disagree with a fresh type 2 checksum.
        Assert.NotEqual(YamahaBinChecksum.Compute(bin, 2), YamahaBinChecksum.ReadStored(bin));
        Assert.False(YamahaBinChecksum.IsKnownType(7));
        // A 3-byte buffer is too short to checksum and must throw rather than return a value.
        Assert.Throws<ArgumentException>(() => YamahaBinChecksum.Compute(new byte[3], 1));
    }

    [Fact]
    public void Firmware_versions_compare_and_display()
    {
        // A leading V and zero padding are ignored, so 1.2.0 down to 1.1.9 counts as a downgrade.
        Assert.True(FirmwareVersionComparison.IsDowngrade("V01.02.00", "01.01.09"));
        Assert.False(FirmwareVersionComparison.IsDowngrade("1.1", "1.2"));
        Assert.True(FirmwareVersionComparison.NeedsChange("V01.00.00", "1.0.1", exactMatch: false));
        // Without exact matching, 1.2.0 against 1.1.0 needs no change; with exact matching
        // required, it does.
        Assert.False(FirmwareVersionComparison.NeedsChange("1.2.0", "1.1.0", exactMatch: false));
        Assert.True(FirmwareVersionComparison.NeedsChange("1.2.0", "1.1.0", FirmwareVersionComparison.RequiresExactMatch(true, true)));
        Assert.False(FirmwareVersionComparison.RequiresExactMatch(false, true));
        // An unknown version gives null rather than a yes or no.
        Assert.Null(FirmwareVersionComparison.NeedsChange(null, "1.0", false));
        Assert.Equal("1.2.3", FirmwareVersionFormat.Display("V01.02.03"));
        Assert.Equal("—", FirmwareVersionFormat.Display(null));
        // Text that is not a version is shown unchanged.
        Assert.Equal("beta", FirmwareVersionFormat.Display("beta"));
        Assert.Equal("Update required", DeviceFirmwareState.StatusLabel(true, true));
        Assert.Equal("Inactive", DeviceFirmwareState.StatusLabel(false, true));
        // A byte is shown as two uppercase hex digits.
        Assert.Equal("4C", EcuIdentityNotation.Format((byte)0x4C));
    }
}
