// STAND-IN state for the MELVARIO cloud API (see Program.cs): everything lives in memory,
// seeded from seed.json. Credits are billing: every balance starts at 0 and no route adds
// any; only a test's own in-process call to GrantCredit does.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;

namespace MelvarioApi;

public sealed class Account
{
    public Guid Id { get; init; }
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Role { get; set; } = "customer";
    public bool IsActive { get; set; } = true;
    public bool EmailVerified { get; set; } = true;
    public string? BusinessName { get; set; }
    public Guid? DealerId { get; set; }
    public string DisplayName => $"{FirstName} {LastName}".Trim();
}

public sealed record Manufacturer(Guid Id, string Name);
public sealed record Protocol(Guid Id, int? Number, string Name, int? TryOrder, Guid ManufacturerId, string? Parameters);
public sealed record Engine(Guid Id, string Name, int? Cylinders, int? DisplacementCc);
public sealed record Harness(Guid Id, string Name, string? PartNumber);
public sealed record LicenceGroup(Guid Id, string Name);
public sealed record EcuModel(Guid Id, string ModelNumber, string BinModelNumber, Guid EngineId, Guid? HarnessId, Guid ProtocolId,
    int BinSize, int? ChecksumType, int? MelvarioBaseId, string? Scc, string? Discernment, bool IsActive = true);
public sealed record Tune(Guid BinFileId, Guid ModelId, string Name, Guid GroupId, string Version, bool IsStock, bool IsSupercharged,
    int? Hp, string Fuel, int? Rpm);

/// <summary>One ECU record, keyed by the licence key on its chip.</summary>
public sealed class EcuRecord
{
    public Guid LicenceKey { get; init; }
    public Guid ModelId { get; set; }
    public Guid OwnerAccountId { get; set; }
    public EcuStatus Status { get; set; } = EcuStatus.Licensed;
    public Guid? CurrentBinFileId { get; set; }
    public List<Guid> CoveredGroups { get; } = new();
    public HashSet<Guid> WorkedOnBy { get; } = new();
    public DateTimeOffset? LastFlashedAt { get; set; }
    public DateTimeOffset? RtsVerifiedAt { get; set; }
}

/// <summary>A committed write waiting for its post-verify (or Return to Stock completion).</summary>
public sealed record PendingWrite(Guid LicenceKey, Guid BinFileId, FlashOperation Operation, Guid CallerId, Guid OwnerId,
    Guid? ProgrammerDeviceId, bool IsNewUnit, Guid ModelId)
{
    public Guid? ConsumedCreditId { get; set; }
    public string? AuditBlockHex { get; set; }
}

public sealed record Credit(Guid Id, Guid AccountId, Guid GroupId)
{
    public bool Consumed { get; set; }
}

public sealed class Device
{
    public Guid Id { get; init; }
    public string CpuSerial { get; init; } = "";
    public Guid OwnerAccountId { get; set; }
    public string FirmwareVersion { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset RegisteredAt { get; init; }
    public DateTimeOffset LastSeenAt { get; set; }
    public Guid? PendingTransferTo { get; set; }
}

public sealed class Transfer
{
    public Guid Id { get; init; }
    public Guid LicenceKey { get; init; }
    public Guid InitiatorId { get; init; }
    public Guid RecipientId { get; init; }
    public bool Push { get; init; }
    public Guid? AcknowledgementId { get; set; }
    public string Status { get; set; } = "initiated";
}

public sealed record Submission(Guid Id, string Kind, Guid CallerId, string? Key);

public sealed record Ticket(Guid AccountId, string Audience, DateTimeOffset ExpiresAt)
{
    public bool Used { get; set; }
}

public sealed record InlineCustomer(string Token, string Email, string FirstName, string LastName, DateTimeOffset ExpiresAt);

public sealed class Store
{
    public const int OwnershipCap = 50;
    public readonly object Gate = new();
    public TimeProvider Clock { get; set; } = TimeProvider.System;

    public List<Account> Accounts { get; } = new();
    public List<Manufacturer> Manufacturers { get; } = new();
    public List<Protocol> Protocols { get; } = new();
    public List<Engine> Engines { get; } = new();
    public List<Harness> Harnesses { get; } = new();
    public List<LicenceGroup> Groups { get; } = new();
    public List<EcuModel> Models { get; } = new();
    public List<Tune> Tunes { get; } = new();
    public Dictionary<Guid, EcuRecord> Ecus { get; } = new();
    public Dictionary<Guid, PendingWrite> PendingWrites { get; } = new();
    /// <summary>Open verification-failure submissions by licence key.</summary>
    public Dictionary<Guid, Guid> OpenVerificationFailures { get; } = new();
    public List<Credit> Credits { get; } = new();
    public List<Device> Devices { get; } = new();
    public Dictionary<Guid, Transfer> Transfers { get; } = new();
    public List<Submission> Submissions { get; } = new();
    /// <summary>The service emails sent, by licence key: the outbox of the mail service this does not rebuild.</summary>
    public List<Guid> ServiceEmails { get; } = new();
    public Dictionary<string, Ticket> Tickets { get; } = new();
    public Dictionary<string, (Guid AccountId, DateTimeOffset ExpiresAt)> Sessions { get; } = new();
    public Dictionary<string, InlineCustomer> InlineCustomers { get; } = new();
    public List<byte[]> UploadedLogs { get; } = new();

    /// <summary>The key the flash-log signatures are made with.</summary>
    public byte[] SigningKey { get; } = RandomNumberGenerator.GetBytes(32);

    public (Guid Id, string Version, bool Mandatory, string Notes, byte[] Package) Firmware { get; private set; }

    /// <summary>The newest desktop release, which the desktop's update check reads.</summary>
    public string LatestDesktopVersion { get; private set; } = "";

    public static Store Load(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!;
        var store = new Store();
        foreach (var a in seed["accounts"]!.AsArray())
            store.Accounts.Add(new Account
            {
                Id = G(a!["id"]), Email = S(a["email"])!, FirstName = S(a["firstName"])!, LastName = S(a["lastName"])!,
                Role = S(a["role"])!, IsActive = a["isActive"]?.GetValue<bool>() ?? true,
                BusinessName = S(a["businessName"]), DealerId = a["dealerId"] is { } d ? G(d) : null,
            });
        foreach (var m in seed["manufacturers"]!.AsArray())
            store.Manufacturers.Add(new Manufacturer(G(m!["id"]), S(m["name"])!));
        foreach (var p in seed["protocols"]!.AsArray())
            store.Protocols.Add(new Protocol(G(p!["id"]), p["number"]?.GetValue<int>(), S(p["name"])!, p["tryOrder"]?.GetValue<int>(),
                store.Manufacturers[0].Id, ProtocolParametersCodec.ToJson(S(p["seed"]) switch
                {
                    "Yamaha512k" => ProtocolParameterSeed.Yamaha512k(),
                    "Yamaha1280k" => ProtocolParameterSeed.Yamaha1280k(),
                    _ => ProtocolParameterSeed.YamahaDiag(),
                })));
        foreach (var e in seed["engines"]!.AsArray())
            store.Engines.Add(new Engine(G(e!["id"]), S(e["name"])!, e["cylinders"]?.GetValue<int>(), e["displacementCc"]?.GetValue<int>()));
        foreach (var h in seed["harnesses"]!.AsArray())
            store.Harnesses.Add(new Harness(G(h!["id"]), S(h["name"])!, S(h["partNumber"])));
        foreach (var g in seed["licenceGroups"]!.AsArray())
            store.Groups.Add(new LicenceGroup(G(g!["id"]), S(g["name"])!));
        foreach (var m in seed["ecuModels"]!.AsArray())
            store.Models.Add(new EcuModel(G(m!["id"]), S(m["modelNumber"])!, S(m["binModelNumber"])!, G(m["engine"]),
                m["harness"] is { } h ? G(h) : null, G(m["protocol"]), m["binSize"]!.GetValue<int>(),
                m["checksumType"]?.GetValue<int>(), m["melvarioBaseId"]?.GetValue<int>(), S(m["scc"]), S(m["discernment"])));
        foreach (var t in seed["tunes"]!.AsArray())
            store.Tunes.Add(new Tune(G(t!["binFileId"]), G(t["model"]), S(t["name"])!, G(t["group"]), S(t["version"])!,
                t["stock"]?.GetValue<bool>() ?? false, t["supercharged"]?.GetValue<bool>() ?? false,
                t["hp"]?.GetValue<int>(), S(t["fuel"])!, t["rpm"]?.GetValue<int>()));
        store.LatestDesktopVersion = S(seed["latestDesktopVersion"])!;
        var fw = seed["firmware"]!;
        store.Firmware = (G(fw["id"]), S(fw["version"])!, fw["mandatory"]!.GetValue<bool>(), S(fw["notes"])!,
            FirmwarePackage(S(fw["version"])!, fw["imageBytes"]!.GetValue<int>()));
        // Serve only a package the desktop's decoder accepts.
        if (!MELVARIO.Domain.Models.FirmwareBundleDecoder.TryDecode(store.Firmware.Package, out _, out var refused))
            throw new InvalidOperationException(refused);
        return store;
    }

    private static Guid G(JsonNode? node) => Guid.Parse(node!.GetValue<string>());
    private static string? S(JsonNode? node) => node?.GetValue<string>();

    /// <summary>A single-image application bundle in the shape FirmwareBundleDecoder reads.</summary>
    private static byte[] FirmwarePackage(string version, int imageBytes)
    {
        var parts = version.Split('.').Select(int.Parse).ToArray();
        var image = string.Join(",", Enumerable.Range(0, imageBytes).Select(i => (i * 7 + 3) & 0xFF));
        return Encoding.UTF8.GetBytes(
            $"{{\"start_addr\":{0x08028000},\"image\":[{image}],\"major_version\":{parts[0]},\"minor_version\":{parts[1]},\"patch_version\":{parts[2]}}}");
    }

    /// <summary>
    /// The bin file's image, generated rather than stored: a pattern seeded by the bin file id,
    /// the model number at the meta block's model field, blank identity regions, and the
    /// model's checksum stamped.
    /// </summary>
    public byte[] BinImage(Tune tune)
    {
        var model = Models.First(m => m.Id == tune.ModelId);
        var bin = new byte[model.BinSize];
        var seed = tune.BinFileId.ToByteArray();
        for (var i = 0; i < bin.Length; i++) bin[i] = (byte)(seed[i % 16] ^ (i >> 8) ^ i);
        Encoding.ASCII.GetBytes(model.BinModelNumber).CopyTo(bin, 261986);
        var map = BinRegionMap.ForBinLength(bin.Length);
        foreach (var (offset, length) in VerifyMask.Regions(bin.Length, map)) bin.AsSpan(offset, length).Fill(0xFF);
        if (model.MelvarioBaseId is { } baseId) bin.AsSpan(baseId, 96).Fill(0xFF);
        if (model.ChecksumType is { } type && YamahaBinChecksum.IsKnownType(type)) YamahaBinChecksum.Stamp(bin, type);
        return bin;
    }

    public int Balance(Guid accountId, Guid groupId) =>
        Credits.Count(c => c.AccountId == accountId && c.GroupId == groupId && !c.Consumed);

    /// <summary>Billing stand-in: credits are only ever granted by a test's own call.</summary>
    public void GrantCredit(Guid accountId, Guid groupId, int count = 1)
    {
        lock (Gate)
            for (var i = 0; i < count; i++) Credits.Add(new Credit(Guid.NewGuid(), accountId, groupId));
    }

    public string Sign(string dataBase64) =>
        Convert.ToBase64String(HMACSHA256.HashData(SigningKey, Convert.FromBase64String(dataBase64)));

    public static string Json<T>(T value) => JsonSerializer.Serialize(value, JsonSerializerOptions.Web);
}
