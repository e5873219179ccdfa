// STAND-IN for the MELVARIO cloud API: the routes (see Program.cs for what this stands in for).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MELVARIO.Domain.Models;
using MELVARIO.Domain.Services;
using MELVARIO.Shared.Auth;
using MELVARIO.Shared.Dtos.Account;
using MELVARIO.Shared.Dtos.ActivityLog;
using MELVARIO.Shared.Dtos.Auth;
using MELVARIO.Shared.Dtos.Device;
using MELVARIO.Shared.Dtos.Ecu;
using MELVARIO.Shared.Dtos.Firmware;
using MELVARIO.Shared.Dtos.Flash;
using MELVARIO.Shared.Dtos.FlashLog;
using MELVARIO.Shared.Dtos.Install;
using MELVARIO.Shared.Dtos.ReferenceData;
using MELVARIO.Shared.Dtos.Submission;
using MELVARIO.Shared.Dtos.Transfer;
using MELVARIO.Shared.Ecu;
using MELVARIO.Shared.Enums;
using MELVARIO.Shared.Logging;

namespace MelvarioApi;

public static class MelvarioApiHost
{
    public const string MockAccountHeader = "X-Mock-Account-Id";

    /// <summary>Builds the stand-in on <paramref name="store"/> (the seeded one when null).</summary>
    public static WebApplication Build(string[] args, Store? store = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        store ??= Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var app = builder.Build();
        Map(app, store);
        return app;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);

    private static readonly IResult Unauthenticated = Error(401, "unauthenticated", "Sign in first.");

    /// <summary>The account named by the request's identity, or null.</summary>
    private static Account? Caller(HttpContext ctx, Store s)
    {
        var id = IdentityOf(ctx, s);
        return id is { } accountId ? s.Accounts.FirstOrDefault(a => a.Id == accountId) : null;
    }

    private static Guid? IdentityOf(HttpContext ctx, Store s)
    {
        if (Guid.TryParse(ctx.Request.Headers[MockAccountHeader], out var mock)) return mock;
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer " + PortalSignIn.SessionTokenPrefix, StringComparison.Ordinal)
            && s.Sessions.TryGetValue(auth["Bearer ".Length..], out var session)
            && session.ExpiresAt > s.Clock.GetUtcNow())
            return session.AccountId;
        return null;
    }

    private static bool IsAdmin(Account a) => a.Role == "admin";
    private static bool IsDealerOrAdmin(Account a) => a.Role is "dealer" or "admin";

    /// <summary>Whether the caller may work on a unit owned by <paramref name="ownerId"/>.</summary>
    private static bool Manages(Store s, Account caller, Guid ownerId) =>
        IsAdmin(caller) || ownerId == caller.Id || s.Accounts.FirstOrDefault(a => a.Id == ownerId)?.DealerId == caller.Id;

    private static AccountRole RoleOf(Account a) => a.Role switch
    {
        "admin" => AccountRole.Admin,
        "dealer" => AccountRole.Dealer,
        _ => AccountRole.Customer,
    };

    private static EcuSummaryDto Summary(Store s, EcuRecord r)
    {
        var model = s.Models.First(m => m.Id == r.ModelId);
        var tune = TuneOf(s, r);
        var owner = s.Accounts.First(a => a.Id == r.OwnerAccountId);
        return new EcuSummaryDto(r.LicenceKey, model.ModelNumber, s.Engines.First(e => e.Id == model.EngineId).Name,
            tune is { IsStock: false } ? tune.Name : null, tune is null ? null : TuneStatus.Current, r.Status,
            tune?.IsSupercharged ?? false, r.CoveredGroups.Select(g => s.Groups.First(x => x.Id == g).Name).ToList(),
            owner.Id, owner.DisplayName, owner.Email, r.LastFlashedAt, r.CurrentBinFileId);
    }

    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Where the desktop writes the identity on this model: at its MELVARIO base id when it has one.</summary>
    private static BinRegionMap RegionMap(EcuModel model, int binLength) =>
        model.MelvarioBaseId is { } id ? BinRegionMap.FromMelvarioBaseId(id, binLength) : BinRegionMap.ForBinLength(binLength);

    /// <summary>Same image outside the model's identity regions and the stored checksum.</summary>
    private static bool SameBody(EcuModel model, byte[] expected, byte[] readBack) =>
        VerifyMask.BodyMatches(expected, readBack,
            [.. VerifyMask.Regions(expected.Length, RegionMap(model, expected.Length)), (expected.Length - 4, 4)]);

    /// <summary>The tune whose bin the record carries, or null.</summary>
    private static Tune? TuneOf(Store s, EcuRecord r) => s.Tunes.FirstOrDefault(t => t.BinFileId == r.CurrentBinFileId);

    private static string? GroupName(Store s, Tune? t) => t is null ? null : s.Groups.First(g => g.Id == t.GroupId).Name;

    /// <summary>What a tune write on the record is, as billing sees it: a Reflash needs no credit.</summary>
    private static FlashOperation CreditOperation(Store s, Guid licenceKey, Guid binFileId)
    {
        var group = s.Tunes.First(t => t.BinFileId == binFileId).GroupId;
        var record = s.Ecus.GetValueOrDefault(licenceKey);
        return new FlashContext(record?.Status ?? EcuStatus.Unlicensed, group, record?.CoveredGroups ?? [], record is null).DetermineOperation();
    }

    private static void Map(WebApplication app, Store s)
    {
        // ── Accounts, install, hand-off ──
        app.MapGet("api/v1/accounts/me", (HttpContext ctx, bool? includeEmptyGroups) =>
        {
            lock (s.Gate)
            {
                if (IdentityOf(ctx, s) is null) return Unauthenticated;
                if (Caller(ctx, s) is not { } a) return Error(404, "not_registered", "No account is registered for this sign-in.");
                var balances = s.Groups
                    .Select(g => new CreditGroupBalanceDto(g.Id, g.Name, s.Balance(a.Id, g.Id)))
                    .Where(b => includeEmptyGroups == true || b.Balance > 0).ToList();
                return Results.Ok(new AccountMeResponse(a.Id, a.Email, a.FirstName, a.LastName, a.Role, a.Role,
                    a.IsActive, a.EmailVerified, a.BusinessName, balances));
            }
        });

        app.MapPost("api/v1/accounts/register", (HttpContext ctx, SelfRegisterRequest req) =>
        {
            lock (s.Gate)
            {
                if (s.Accounts.Any(a => a.Email.Equals(req.Email, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "email_taken", "An account with this email already exists.");
                var id = IdentityOf(ctx, s) is { } known && s.Accounts.All(a => a.Id != known) ? known : Guid.NewGuid();
                var account = new Account { Id = id, Email = req.Email, FirstName = req.FirstName, LastName = req.LastName ?? "" };
                s.Accounts.Add(account);
                return Results.Created($"api/v1/accounts/{id}", new AccountLookupResponse(id, account.DisplayName, account.EmailVerified));
            }
        });

        app.MapGet("api/v1/accounts/lookup", (string email, bool? allowUnverified) =>
        {
            lock (s.Gate)
            {
                var a = s.Accounts.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                if (a is null) return Error(404, "not_found", "No account uses this email.");
                if (!a.IsActive) return Error(409, "inactive", "This account is not active and cannot receive ECUs.");
                if (!a.EmailVerified && allowUnverified != true) return Error(409, "unverified", "This account has not verified its email.");
                return Results.Ok(new AccountLookupResponse(a.Id, a.DisplayName, a.EmailVerified));
            }
        });

        app.MapPost("api/v1/accounts/dealer/create-customer-account", (HttpContext ctx, CreateInlineCustomerRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                if (!IsDealerOrAdmin(caller)) return Error(403, "forbidden", "Only a dealer can create customer accounts.");
                if (s.Accounts.Any(a => a.Email.Equals(req.Email, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "email_taken", "An account with this email already exists.");
                var account = new Account { Id = Guid.NewGuid(), Email = req.Email, FirstName = req.FirstName, LastName = req.LastName, DealerId = caller.Id };
                s.Accounts.Add(account);
                return Results.Ok(new DealerCustomerDto(account.Id, account.Email, account.DisplayName));
            }
        });

        // Licence check: the install seat is always refused.
        app.MapPost("api/v1/install/login", (DesktopLoginRequest _) =>
            Results.Ok(new DesktopLoginResponse(null, false,
                "This account has reached its limit of computers with MELVARIO installed. Remove one on the portal, or contact Talbetro.")));

        app.MapPost("api/v1/auth/handoff", (HttpContext ctx, IssueHandoffRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                if (!HandoffAudience.IsKnown(req.Audience)) return Error(400, "bad_audience", "Unknown audience.");
                var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var expires = s.Clock.GetUtcNow().AddSeconds(60);
                s.Tickets[ticket] = new Ticket(caller.Id, req.Audience, expires);
                return Results.Ok(new IssueHandoffResponse(ticket, expires));
            }
        });

        app.MapPost(PortalSignIn.HandoffRedeemPath, (RedeemHandoffRequest req) =>
        {
            lock (s.Gate)
            {
                if (!s.Tickets.TryGetValue(req.Ticket, out var t) || t.Used || t.Audience != req.Audience
                    || t.ExpiresAt <= s.Clock.GetUtcNow())
                    return Error(401, "invalid_ticket", "This sign-in link has expired or was already used.");
                t.Used = true;
                var a = s.Accounts.First(x => x.Id == t.AccountId);
                var token = PortalSignIn.SessionTokenPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                var expires = s.Clock.GetUtcNow().AddHours(8);
                s.Sessions[token] = (a.Id, expires);
                return Results.Ok(new RedeemHandoffResponse(token, expires, a.Id, a.Email, a.FirstName, a.LastName, a.Role));
            }
        });

        // ── ECU identity and lists ──
        app.MapPost("api/v1/ecu/resolve", (HttpContext ctx, ResolveEcuRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var model = s.Models.FirstOrDefault(m => m.BinModelNumber.Equals(req.BinEcuModelNumber, StringComparison.OrdinalIgnoreCase));
                var none = new AllowedCommandsDto(false, false, false, false, false, false, false);
                if (model is null)
                    return Results.Ok(new ResolveEcuResponse(EcuStatus.Unlicensed, null, none, null, null, req.BinEcuModelNumber, 0, null));

                var keyRead = LicenceKeyCodec.TryFromChipHex(req.LicenceKeyHex, out var key);
                var record = keyRead ? s.Ecus.GetValueOrDefault(key) : null;
                var status = record?.Status
                    ?? (!keyRead ? EcuStatus.Unlicensed : string.IsNullOrEmpty(req.AuditBlockHex) ? EcuStatus.Unverifiable : EcuStatus.LostRecord);
                var owned = record?.OwnerAccountId == caller.Id;
                var foreign = record is not null && !Manages(s, caller, record.OwnerAccountId);
                var pendingTransfer = keyRead && s.Transfers.Values.Any(t => t.LicenceKey == key && t.Status != "completed");
                var openFailure = keyRead && s.OpenVerificationFailures.ContainsKey(key);
                var commands = EcuCommandPolicy.Evaluate(status, RoleOf(caller), req.DeviceReadiness, foreign, owned,
                    !model.IsActive, openFailure, voltageInRange: true, pendingTransfer);
                return Results.Ok(new ResolveEcuResponse(status, record is null ? null : Summary(s, record), commands,
                    foreign ? "This ECU belongs to another account. Transfer it in before working on it." : null,
                    model.Id, model.ModelNumber, model.BinSize, model.ChecksumType,
                    EngineName: s.Engines.First(e => e.Id == model.EngineId).Name, MelvarioBaseId: model.MelvarioBaseId,
                    AwaitingFreeReadSubmissionId: keyRead && s.OpenVerificationFailures.TryGetValue(key, out var open) ? open : null,
                    // Nothing here adopts Alnovex keys: the unit is reported, with no group recognised.
                    IsAlnovexLicensed: !keyRead && !string.IsNullOrEmpty(req.AlnovexKeyHex)));
            }
        });

        app.MapPost("api/v1/ecu/nominate", (HttpContext ctx, NominateOwnerRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                switch (req.Mode)
                {
                    case "self":
                        return Results.Ok(new NominateOwnerResponse(caller.Id, caller.DisplayName, caller.Email, "", null));
                    case "existing":
                        var a = s.Accounts.FirstOrDefault(x => x.Id == req.AccountId || x.Email.Equals(req.Email, StringComparison.OrdinalIgnoreCase));
                        return a is null
                            ? Error(404, "not_found", "No account matches.")
                            : Results.Ok(new NominateOwnerResponse(a.Id, a.DisplayName, a.Email, "", null));
                    case "inline":
                        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.FirstName))
                            return Error(400, "invalid", "An inline customer needs an email and a first name.");
                        if (s.Accounts.Any(x => x.Email.Equals(req.Email, StringComparison.OrdinalIgnoreCase)))
                            return Error(409, "email_taken", "An account with this email already exists; nominate it instead.");
                        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                        var expires = s.Clock.GetUtcNow().AddDays(1);
                        s.InlineCustomers[token] = new InlineCustomer(token, req.Email, req.FirstName, req.LastName ?? "", expires);
                        return Results.Ok(new NominateOwnerResponse(null, $"{req.FirstName} {req.LastName}".Trim(), req.Email, token, expires));
                    default:
                        return Error(400, "invalid_mode", "Mode must be self, existing or inline.");
                }
            }
        });

        app.MapGet("api/v1/ecu/my-ecus", (HttpContext ctx, int? page, int? pageSize, string? search) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var rows = s.Ecus.Values.Where(r => r.OwnerAccountId == caller.Id).Select(r => Summary(s, r))
                    .Where(e => Matches(e, search)).ToList();
                var (p, size) = (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 25, 1, 200));
                return Results.Ok(new MyEcuPageResponse(rows.Skip((p - 1) * size).Take(size).Select(e =>
                {
                    var tune = TuneOf(s, s.Ecus[e.LicenceKey]);
                    return new MyEcuDto(e.LicenceKey, e.EcuModel, e.Engine, e.Status.ToString(), e.InstalledTune, e.TuneStatus?.ToString(),
                        e.IsSupercharged, e.LicencedGroups.ToList(), e.LastFlashedAt, null,
                        s.OpenVerificationFailures.ContainsKey(e.LicenceKey),
                        s.Transfers.Values.Any(t => t.LicenceKey == e.LicenceKey && t.Status != "completed"),
                        s.Ecus[e.LicenceKey].RtsVerifiedAt, GroupName(s, tune), tune?.Hp, tune?.Fuel, tune?.Rpm, tune?.Version);
                }).ToList(), rows.Count, p, size));
            }
        });

        app.MapPost("api/v1/ecu/{licenceKey:guid}/send-service-email", (HttpContext ctx, Guid licenceKey) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.Ecus.ContainsKey(licenceKey)) return Error(404, "not_found", "No such ECU.");
                s.ServiceEmails.Add(licenceKey);
                return Results.NoContent();
            }
        });

        app.MapGet("api/v1/activitylog/worked-on-ecus", (HttpContext ctx, int? page, int? pageSize, bool? excludeOwned, string? search) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var rows = s.Ecus.Values
                    .Where(r => r.WorkedOnBy.Contains(caller.Id) && !(excludeOwned == true && r.OwnerAccountId == caller.Id))
                    .Select(r => (Record: r, Summary: Summary(s, r), Tune: TuneOf(s, r))).Where(x => Matches(x.Summary, search)).ToList();
                var (p, size) = (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? 25, 1, 200));
                var items = rows.Skip((p - 1) * size).Take(size).Select(x => new WorkedOnEcuDto(
                    x.Summary.LicenceKey, x.Summary.OwnerAccountId, x.Summary.OwnerName,
                    s.Accounts.First(a => a.Id == x.Summary.OwnerAccountId).EmailVerified, x.Summary.EcuModel, x.Summary.Engine,
                    x.Summary.Status.ToString(), x.Summary.InstalledTune, x.Summary.TuneStatus?.ToString(), x.Summary.IsSupercharged,
                    x.Summary.LicencedGroups.ToList(), x.Summary.LastFlashedAt, null, x.Record.LastFlashedAt ?? s.Clock.GetUtcNow(),
                    x.Record.RtsVerifiedAt, GroupName(s, x.Tune), x.Tune?.Hp, x.Tune?.Fuel, x.Tune?.Rpm, x.Tune?.Version)).ToList();
                return Results.Ok(new WorkedOnEcuResponse(items, rows.Count, p, size));
            }
        });

        // ── Ownership transfers ──
        app.MapPost("api/v1/transfer/pull", (HttpContext ctx, PullTransferRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                if (!s.Ecus.TryGetValue(req.LicenceKey, out var r)) return Error(404, "not_found", "No record of this ECU.");
                var to = req.ToAccountId ?? caller.Id;
                if (r.OwnerAccountId == to) return Error(409, "already_owner", "This ECU already belongs to that account.");
                if (s.Transfers.Values.Any(t => t.LicenceKey == req.LicenceKey && t.Status != "completed"))
                    return Error(409, "transfer_pending", "A transfer of this ECU is already pending.");
                var t = new Transfer { Id = Guid.NewGuid(), LicenceKey = req.LicenceKey, InitiatorId = caller.Id, RecipientId = to, Push = false };
                s.Transfers[t.Id] = t;
                return Results.Ok(new PullTransferResponse(t.Id, t.Status));
            }
        });

        app.MapPost("api/v1/transfer/push", (HttpContext ctx, PushTransferRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var key = req.LicenceKey ?? Guid.Empty;
                if (!s.Ecus.TryGetValue(key, out var r)) return Error(404, "not_found", "No record of this ECU.");
                if (!Manages(s, caller, r.OwnerAccountId)) return Error(403, "forbidden", "Only the owner can transfer this ECU out.");
                var recipient = s.Accounts.FirstOrDefault(a => a.Email.Equals(req.RecipientEmail, StringComparison.OrdinalIgnoreCase));
                if (recipient is null) return Error(404, "recipient_not_found", "No account uses this email.");
                if (!recipient.IsActive) return Error(409, "inactive", "That account is not active and cannot receive ECUs.");
                var t = new Transfer { Id = Guid.NewGuid(), LicenceKey = key, InitiatorId = caller.Id, RecipientId = recipient.Id, Push = true };
                s.Transfers[t.Id] = t;
                return Results.Ok(new PushTransferResponse(t.Id, t.Status, recipient.Id));
            }
        });

        app.MapPost("api/v1/transfer/{id:guid}/acknowledge", (HttpContext ctx, Guid id, TransferAckRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.Transfers.TryGetValue(id, out var t)) return Error(404, "not_found", "No such transfer.");
                if (string.IsNullOrWhiteSpace(req.DisplayedText)) return Error(400, "ack_required", "The acknowledgement text is required.");
                t.AcknowledgementId = Guid.NewGuid();
                t.Status = "acknowledged";
                return Results.Ok(new TransferAckResponse(t.AcknowledgementId.Value));
            }
        });

        app.MapPost("api/v1/transfer/{id:guid}/route", (HttpContext ctx, Guid id, RouteTransferRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                if (!s.Transfers.TryGetValue(id, out var t)) return Error(404, "not_found", "No such transfer.");
                if (t.AcknowledgementId is null || t.AcknowledgementId != req.AcknowledgementId)
                    return Error(409, "not_acknowledged", "The transfer has not been acknowledged.");
                var r = s.Ecus[t.LicenceKey];
                var overCap = s.Ecus.Values.Count(e => e.OwnerAccountId == t.RecipientId) >= Store.OwnershipCap;
                // The owner (or whoever manages the unit) moves it at once; anyone else waits for review.
                if (!overCap && Manages(s, caller, r.OwnerAccountId))
                {
                    r.OwnerAccountId = t.RecipientId;
                    t.Status = "completed";
                }
                else
                {
                    t.Status = "pending_review";
                }
                return Results.Ok(new RouteTransferResponse(t.Status == "completed" ? "completed" : "pending_review", t.Status, overCap));
            }
        });

        // ── Reference data ──
        app.MapGet("api/v1/reference-data/manufacturers", () => s.Manufacturers.Select(m => new ManufacturerDto(m.Id, m.Name, true)));
        app.MapGet("api/v1/reference-data/protocols", () => s.Protocols.Select(p => new ProtocolDto(p.Id, p.Number, p.Name, null, true,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, p.ManufacturerId, p.TryOrder, p.Parameters)));
        app.MapGet("api/v1/reference-data/engines", () => s.Engines.Select(e => new EngineDto(e.Id, e.Name, "Yamaha", e.Cylinders,
            e.DisplacementCc, true, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)));
        app.MapGet("api/v1/reference-data/ecu-models/summary", () => s.Models.Select(m => new EcuModelSummaryDto(m.Id, m.ModelNumber,
            m.BinModelNumber, m.BinSize, m.IsActive, s.Engines.First(e => e.Id == m.EngineId).Name,
            s.Harnesses.FirstOrDefault(h => h.Id == m.HarnessId)?.Name, m.ProtocolId, m.MelvarioBaseId)));
        app.MapGet("api/v1/reference-data/ecu-models/{id:guid}", (Guid id) =>
        {
            var m = s.Models.FirstOrDefault(x => x.Id == id);
            if (m is null) return Error(404, "not_found", "No such ECU model.");
            var engine = s.Engines.First(e => e.Id == m.EngineId);
            var protocol = s.Protocols.First(p => p.Id == m.ProtocolId);
            var harness = s.Harnesses.FirstOrDefault(h => h.Id == m.HarnessId);
            return Results.Ok(new EcuModelDto(m.Id, m.ModelNumber, m.BinModelNumber, new EngineRefDto(engine.Id, engine.Name),
                protocol.Id, protocol.Name, protocol.Number, harness?.Id, harness?.Name, m.BinSize, null, m.Scc, m.Discernment,
                m.ChecksumType, m.MelvarioBaseId, null, null, null, null, m.IsActive, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch));
        });
        app.MapGet("api/v1/reference-data/ecu-models/{id:guid}/tunes", (Guid id) => s.Tunes.Where(t => t.ModelId == id)
            .Select(t => new TunePickerItemDto(t.BinFileId, t.Name, s.Groups.First(g => g.Id == t.GroupId).Name, t.Version,
                t.IsSupercharged, t.Hp, t.Fuel, t.Rpm, t.IsStock)));
        app.MapGet("api/v1/reference-data/supported-ecus",
            (string? engineModel, Guid? ecuModelId, string? harness, string? manufacturer, bool? includeAll) =>
                s.Tunes.Where(t => !t.IsStock || includeAll == true).Select(t =>
                {
                    var m = s.Models.First(x => x.Id == t.ModelId);
                    var h = s.Harnesses.FirstOrDefault(x => x.Id == m.HarnessId);
                    return new SupportedEcuRowDto(m.Id, s.Engines.First(e => e.Id == m.EngineId).Name, m.ModelNumber, h?.Name,
                        s.Groups.First(g => g.Id == t.GroupId).Name, t.Name, t.IsSupercharged, t.Hp, t.Fuel, t.Rpm, h?.PartNumber, "Yamaha");
                }).Where(r => (engineModel is null || r.Engine == engineModel) && (ecuModelId is null || r.EcuModelId == ecuModelId)
                    && (harness is null || r.Harness == harness) && (manufacturer is null || r.Manufacturer == manufacturer)));

        // ── Flash pipeline ──
        app.MapPost("api/v1/flash/pre-write", (HttpContext ctx, PreWriteCheckRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var block = WriteBlock(s, caller, req.BinFileId, req.ProgrammerDeviceId, req.Operation, req.ExistingLicenceKey, req.DetectedModelNumber);
                return Results.Ok(new PreWriteCheckResponse(block is null, block));
            }
        });

        app.MapPost("api/v1/flash/commit", (HttpContext ctx, CommitWriteRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var existing = req.LicenceKey == Guid.Empty ? null : (Guid?)req.LicenceKey;
                if (WriteBlock(s, caller, req.BinFileId, req.ProgrammerDeviceId, req.Operation, existing, req.DetectedModelNumber) is { } block)
                    return Results.Ok(new WriteEcuResponse(false, req.LicenceKey, block, EcuStatus.Unlicensed));
                var tune = s.Tunes.First(t => t.BinFileId == req.BinFileId);
                var key = existing ?? Guid.NewGuid();
                var record = s.Ecus.GetValueOrDefault(key);
                var owner = req.NominatedOwnerAccountId
                    ?? (req.InlineCustomerToken is { } token && s.InlineCustomers.Remove(token, out var inline)
                        ? CreateInlineAccount(s, inline, caller) : record?.OwnerAccountId ?? caller.Id);
                record?.WorkedOnBy.Add(caller.Id);
                s.PendingWrites[key] = new PendingWrite(key, req.BinFileId, req.Operation, caller.Id, owner, req.ProgrammerDeviceId,
                    record is null, tune.ModelId);
                return Results.Ok(new WriteEcuResponse(true, key, "Write committed.", record?.Status ?? EcuStatus.Unlicensed, null, owner));
            }
        });

        app.MapPost("api/v1/flash/audit-block", (HttpContext ctx, AuditBlockRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.PendingWrites.TryGetValue(req.LicenceKey, out var pw) || pw.BinFileId != req.BinFileId)
                    return Error(409, "not_committed", "No committed write for this licence and bin.");
                var mac = HMACSHA256.HashData(s.SigningKey, req.LicenceKey.ToByteArray().Concat(req.BinFileId.ToByteArray()).ToArray());
                pw.AuditBlockHex = Convert.ToHexString([.. mac, .. SHA256.HashData(mac)]).ToLowerInvariant();
                return Results.Ok(new AuditBlockResponse(pw.AuditBlockHex));
            }
        });

        // Billing: a credit is consumed for a new or cross-group flash; none is ever granted here.
        app.MapPost("api/v1/flash/charge", (HttpContext ctx, ChargeRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                if (!s.PendingWrites.TryGetValue(req.LicenceKey, out var pw) || pw.BinFileId != req.BinFileId)
                    return Error(409, "not_committed", "No committed write for this licence and bin.");
                var group = s.Tunes.First(t => t.BinFileId == req.BinFileId).GroupId;
                if (CreditOperation(s, req.LicenceKey, req.BinFileId) == FlashOperation.Reflash) return Results.Ok(new ChargeResponse(null));
                var credit = s.Credits.FirstOrDefault(c => c.AccountId == caller.Id && c.GroupId == group && !c.Consumed);
                if (credit is null) return Error(402, "no_credit", "No available credit for this licence group.");
                credit.Consumed = true;
                pw.ConsumedCreditId = credit.Id;
                return Results.Ok(new ChargeResponse(credit.Id));
            }
        });

        app.MapPost("api/v1/flash/cross-flash-abort", (HttpContext ctx, CrossFlashAbortRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.PendingWrites.TryGetValue(req.LicenceKey, out var pw) || pw.ConsumedCreditId != req.ConsumedCreditId)
                    return Results.Ok(new CrossFlashAbortResponse(false, "No pending write consumed that credit."));
                s.Credits.First(c => c.Id == req.ConsumedCreditId).Consumed = false;
                s.PendingWrites.Remove(req.LicenceKey);
                return Results.Ok(new CrossFlashAbortResponse(true));
            }
        });

        app.MapPost("api/v1/flash/post-verify", (HttpContext ctx, PostVerifyRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.PendingWrites.TryGetValue(req.LicenceKey, out var pw) || pw.BinFileId != req.BinFileId)
                    return Error(409, "not_committed", "No committed write for this licence and bin.");
                // Billing holds: a tune write that needs a credit completes only once one was consumed.
                if (pw.Operation is FlashOperation.NewFlash or FlashOperation.Reflash or FlashOperation.CrossFlash
                    && pw.ConsumedCreditId is null && CreditOperation(s, pw.LicenceKey, pw.BinFileId) != FlashOperation.Reflash)
                    return Error(402, "no_credit", "No credit was consumed for this write.");
                // A direct write puts an image on the chip; it creates or changes no licence.
                if (pw.Operation == FlashOperation.DirectWrite) s.PendingWrites.Remove(pw.LicenceKey);
                else Complete(s, pw);
                return Results.Ok(new PostVerifyResponse(true));
            }
        });

        app.MapPost("api/v1/flash/full-verify", (HttpContext ctx, FullVerifyRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                var detected = s.Models.FirstOrDefault(m => m.BinModelNumber.Equals(req.DetectedModelNumber, StringComparison.OrdinalIgnoreCase));
                if (req.LicenceKey is not { } key)
                {
                    // Against the catalogue's stock image for the detected model.
                    var stock = detected is null ? null : s.Tunes.FirstOrDefault(t => t.ModelId == detected.Id && t.IsStock);
                    if (stock is null || req.ReadBack is null)
                        return Results.Ok(new FullVerifyResponse("unable_to_verify", "No stock calibration to compare against."));
                    return Results.Ok(new FullVerifyResponse(SameBody(detected!, s.BinImage(stock), req.ReadBack) ? "match" : "mismatch"));
                }

                if (s.PendingWrites.TryGetValue(key, out var pw) && pw.Operation == FlashOperation.ReturnToStock)
                {
                    // Return to Stock: the client compared the image; the hash must be the stock file's.
                    var matches = req.ClientOutcome == "match"
                        && req.ReadBackSha256 == Sha256(s.BinImage(s.Tunes.First(t => t.BinFileId == pw.BinFileId)));
                    return Results.Ok(new FullVerifyResponse(matches ? "match" : "mismatch",
                        matches ? null : "The read-back is not the stock calibration."));
                }

                if (!s.Ecus.TryGetValue(key, out var record) || record.CurrentBinFileId is not { } binFileId || req.ReadBack is null)
                    return Results.Ok(new FullVerifyResponse("unable_to_verify", "No calibration is on record for this ECU."));
                if (detected?.Id != record.ModelId)
                    return Results.Ok(new FullVerifyResponse("ecu_changed", "The connected ECU is not the model on record."));
                var expected = s.BinImage(s.Tunes.First(t => t.BinFileId == binFileId));
                var keyRegion = RegionMap(detected, expected.Length).Key;
                var keyMatches = req.ReadBack.Length == expected.Length
                    && req.ReadBack.AsSpan(keyRegion, 16).SequenceEqual(LicenceKeyCodec.ToChipBytes(key));
                return Results.Ok(new FullVerifyResponse(keyMatches && SameBody(detected, expected, req.ReadBack) ? "match" : "mismatch"));
            }
        });

        app.MapPost("api/v1/flash/rts-complete", (HttpContext ctx, RtsCompleteRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                if (!s.PendingWrites.Remove(req.LicenceKey, out var pw) || pw.Operation != FlashOperation.ReturnToStock
                    || !s.Ecus.TryGetValue(req.LicenceKey, out var record))
                    return Results.Ok(new RtsCompleteResponse(false));
                record.Status = EcuStatus.Unlicensed;
                record.CurrentBinFileId = req.StockBinFileId;
                record.RtsVerifiedAt = s.Clock.GetUtcNow();
                record.CoveredGroups.Clear();
                return Results.Ok(new RtsCompleteResponse(true));
            }
        });

        app.MapPost("api/v1/flash/direct-write-commit", (HttpContext ctx, DirectWriteCommitRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                return IsAdmin(caller)
                    ? Results.Ok(new DirectWriteCommitResponse(true))
                    : Error(403, "forbidden", "Direct write is for administrators.");
            }
        });

        app.MapGet("api/v1/bin-files/{binFileId:guid}/download", (HttpContext ctx, Guid binFileId, Guid? licenceKey) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var tune = s.Tunes.FirstOrDefault(t => t.BinFileId == binFileId);
                if (tune is null) return Error(404, "not_found", "No such bin file.");
                var entitled = tune.IsStock || IsAdmin(caller)
                    || (licenceKey is { } key && ((s.PendingWrites.TryGetValue(key, out var pw) && pw.BinFileId == binFileId)
                        || s.Ecus.GetValueOrDefault(key)?.CurrentBinFileId == binFileId));
                return entitled
                    ? Results.Bytes(s.BinImage(tune), "application/octet-stream")
                    : Error(403, "not_entitled", "This licence is not entitled to this bin file.");
            }
        });

        // ── Submissions (multipart) ──
        MapSubmission(app, s, "alnovex-licence", f => f["alnovexKeyHex"], installRequired: true);
        MapSubmission(app, s, "diagnostic-analysis", _ => null, installRequired: true);
        MapSubmission(app, s, "unknown-ecu-model", f => $"{f["reportedEcuModelNumber"]}/{f["reportedSerial"]}", installRequired: true);
        MapSubmission(app, s, "unrecognised-licence", f => f["licenceKey"], installRequired: true);
        MapSubmission(app, s, "verification-failure", f => f["licenceKey"], installRequired: false);

        app.MapPost("api/v1/submission/{id:guid}/free-read-close", (HttpContext ctx, Guid id, FreeReadCloseRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is null) return Unauthenticated;
                var open = s.OpenVerificationFailures.FirstOrDefault(kv => kv.Value == id);
                if (open.Value != id) return Error(404, "not_found", "No open submission waits for this read.");
                var good = s.PendingWrites.TryGetValue(open.Key, out var pw) && pw.AuditBlockHex is not null
                    && string.Equals(pw.AuditBlockHex, req.AuditBlockHex, StringComparison.OrdinalIgnoreCase);
                if (good)
                {
                    Complete(s, pw!);
                    s.OpenVerificationFailures.Remove(open.Key);
                }
                return Results.Ok(new FreeReadCloseResponse(id, good ? "write_confirmed_good" : "left_open", good));
            }
        });

        // ── Flash log ──
        app.MapPost("api/v1/flash-log/sign", (HttpContext ctx, SignFlashLogEntryRequest req) =>
        {
            if (Caller(ctx, s) is null) return Unauthenticated;
            return Results.Ok(new SignFlashLogEntryResponse(s.Sign(req.DataBase64), req.DataBase64));
        });

        app.MapPost("api/v1/flash-log", async (HttpContext ctx) =>
        {
            if (Caller(ctx, s) is null) return Unauthenticated;
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["logFile"] is not { } file) return Error(400, "no_log", "The log file is missing.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var unsigned = 0;
            // Cleartext entries are {data, sig} envelopes signed by flash-log/sign; encrypted segments are kept as they are.
            await foreach (var line in LogEnvelopeReader.ReadLinesAsync(new MemoryStream(bytes), (_, _) => ValueTask.FromResult<byte[]?>(null)))
            {
                if (line.WasEncrypted) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line.Text);
                    if (s.Sign(doc.RootElement.GetProperty("data").GetString()!) != doc.RootElement.GetProperty("sig").GetString()) unsigned++;
                }
                catch (Exception) { unsigned++; }
            }
            lock (s.Gate) s.UploadedLogs.Add(bytes);
            return Results.Ok(new UploadFlashLogResponse(Guid.NewGuid(), unsigned == 0 ? "received" : "received_with_unsigned_entries",
                Sha256(bytes), s.Clock.GetUtcNow()));
        });

        // The desktop's Help → Check for updates reads the latest version as plain text.
        app.MapGet("api/v1/desktop/latest-version", () => Results.Text(s.LatestDesktopVersion));

        // ── Programmer firmware (no v1 in these routes) ──
        app.MapGet("api/firmware/latest", () => Results.Ok(new FirmwareLatestDto(s.Firmware.Id, s.Firmware.Version, s.Firmware.Mandatory,
            false, s.Firmware.Notes, DateTimeOffset.UnixEpoch, Sha256(s.Firmware.Package))));
        app.MapGet("api/firmware/{id:guid}/download", (Guid id) => id == s.Firmware.Id
            ? Results.Bytes(s.Firmware.Package, "application/octet-stream")
            : Error(404, "not_found", "No such firmware."));

        // ── Programmer devices ──
        app.MapPost("api/v1/devices/register", (HttpContext ctx, RegisterDeviceRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var device = s.Devices.FirstOrDefault(d => d.CpuSerial.Equals(req.CpuSerial, StringComparison.OrdinalIgnoreCase));
                if (device is null)
                {
                    device = new Device { Id = Guid.NewGuid(), CpuSerial = req.CpuSerial, OwnerAccountId = caller.Id, RegisteredAt = s.Clock.GetUtcNow() };
                    s.Devices.Add(device);
                }
                if (device.OwnerAccountId != caller.Id && !IsAdmin(caller))
                    return Error(409, "foreign_owned", "This programmer is registered to another account.");
                if (!device.IsActive)
                    return Error(403, "disabled", "This programmer has been disabled by Talbetro.");
                device.FirmwareVersion = req.FirmwareVersion;
                device.LastSeenAt = s.Clock.GetUtcNow();
                return Results.Ok(new RegisterDeviceResponse(device.Id, device.IsActive, "Registered."));
            }
        });

        app.MapGet("api/v1/devices/mine", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var current = FirmwareVersionComparison.NeedsChange;
                return Results.Ok(s.Devices.Where(d => d.OwnerAccountId == caller.Id).Select(d => new MyDeviceDto(d.Id, d.CpuSerial,
                    d.FirmwareVersion, d.IsActive, d.RegisteredAt, d.LastSeenAt,
                    current(d.FirmwareVersion, s.Firmware.Version, false) is { } needs ? !needs : null,
                    s.Firmware.Mandatory && current(d.FirmwareVersion, s.Firmware.Version, false) == true)).ToList());
            }
        });

        app.MapPost("api/v1/devices/transfer-request", (HttpContext ctx, RequestDeviceTransferRequest req) =>
        {
            lock (s.Gate)
            {
                if (Caller(ctx, s) is not { } caller) return Unauthenticated;
                var device = s.Devices.FirstOrDefault(d => d.CpuSerial.Equals(req.CpuSerial, StringComparison.OrdinalIgnoreCase));
                if (device is null) return Error(404, "not_found", "This programmer is not registered.");
                if (device.OwnerAccountId == caller.Id) return Error(409, "not_foreign_owned", "This programmer is already yours.");
                if (device.PendingTransferTo is not null) return Error(409, "already_pending", "A transfer request is already pending.");
                device.PendingTransferTo = caller.Id;
                return Results.Created($"api/v1/devices/{device.Id}", new RequestDeviceTransferResponse(Guid.NewGuid(), "pending_review"));
            }
        });
    }

    private static bool Matches(EcuSummaryDto e, string? search) =>
        string.IsNullOrWhiteSpace(search)
        || e.EcuModel.Contains(search, StringComparison.OrdinalIgnoreCase)
        || e.OwnerName.Contains(search, StringComparison.OrdinalIgnoreCase)
        || e.LicenceKey.ToString().Contains(search, StringComparison.OrdinalIgnoreCase);

    private static Guid CreateInlineAccount(Store s, InlineCustomer inline, Account dealer)
    {
        var account = new Account { Id = Guid.NewGuid(), Email = inline.Email, FirstName = inline.FirstName, LastName = inline.LastName, DealerId = dealer.Id };
        s.Accounts.Add(account);
        return account.Id;
    }

    /// <summary>Why a write may not go ahead, or null.</summary>
    private static string? WriteBlock(Store s, Account caller, Guid binFileId, Guid deviceId, FlashOperation op, Guid? licenceKey, string? detectedModel)
    {
        if (op == FlashOperation.DirectWrite && !IsAdmin(caller)) return "Direct write is for administrators.";
        var tune = s.Tunes.FirstOrDefault(t => t.BinFileId == binFileId);
        if (tune is null) return "The bin file does not exist.";
        var device = s.Devices.FirstOrDefault(d => d.Id == deviceId);
        if (!IsAdmin(caller) && (device is null || device.OwnerAccountId != caller.Id))
            return "This programmer is not registered to your account.";
        if (device is { IsActive: false }) return "This programmer has been disabled by Talbetro.";
        var model = s.Models.First(m => m.Id == tune.ModelId);
        if (detectedModel is not null && !detectedModel.Equals(model.BinModelNumber, StringComparison.OrdinalIgnoreCase))
            return $"This file is for ECU model {model.ModelNumber}; the connected ECU reports {detectedModel}.";
        var record = licenceKey is { } key ? s.Ecus.GetValueOrDefault(key) : null;
        if (record is not null && !Manages(s, caller, record.OwnerAccountId))
            return "This ECU belongs to another account. Transfer it in before writing.";
        if (op is FlashOperation.ReturnToStock or FlashOperation.FlashToStock && record is null)
            return "There is no licence on record for this ECU to return to stock.";
        if (licenceKey is { } k && s.OpenVerificationFailures.ContainsKey(k))
            return "A failed verification on this ECU is awaiting review by Talbetro.";
        return null;
    }

    /// <summary>A verified write: the ECU record carries the licence, owner, bin and coverage.</summary>
    private static void Complete(Store s, PendingWrite pw)
    {
        var record = s.Ecus.GetValueOrDefault(pw.LicenceKey);
        if (record is null)
        {
            record = new EcuRecord { LicenceKey = pw.LicenceKey, ModelId = pw.ModelId, OwnerAccountId = pw.OwnerId };
            s.Ecus[pw.LicenceKey] = record;
        }
        var tune = s.Tunes.First(t => t.BinFileId == pw.BinFileId);
        record.OwnerAccountId = pw.OwnerId;
        record.Status = EcuStatus.Licensed;
        record.CurrentBinFileId = pw.BinFileId;
        if (pw.Operation is not (FlashOperation.FlashToStock or FlashOperation.ReturnToStock)
            && !CoverageService.IsCovered(record.CoveredGroups, tune.GroupId)) record.CoveredGroups.Add(tune.GroupId);
        record.LastFlashedAt = s.Clock.GetUtcNow();
        record.WorkedOnBy.Add(pw.CallerId);
        s.PendingWrites.Remove(pw.LicenceKey);
    }

    private static void MapSubmission(WebApplication app, Store s, string kind, Func<IFormCollection, string?> keyOf, bool installRequired)
    {
        app.MapPost($"api/v1/submission/{kind}", async (HttpContext ctx) =>
        {
            if (Caller(ctx, s) is not { } caller) return Unauthenticated;
            // Customers have no active software install: the install seat check always refuses.
            if (installRequired && !IsDealerOrAdmin(caller))
                return Error(403, "install_required", "Submissions need a dealer or admin account, or a customer with an active software install.");
            var form = await ctx.Request.ReadFormAsync();
            var key = keyOf(form);
            lock (s.Gate)
            {
                if (key is not null && s.Submissions.Any(x => x.Kind == kind && x.Key == key))
                    return Error(409, "already_submitted", "This has already been submitted and is waiting for review.");
                var submission = new Submission(Guid.NewGuid(), kind, caller.Id, key);
                s.Submissions.Add(submission);
                if (kind == "verification-failure" && Guid.TryParse(key, out var licenceKey))
                    s.OpenVerificationFailures[licenceKey] = submission.Id;
                return Results.Created($"api/v1/submission/{submission.Id}",
                    new SubmitDiagnosticAnalysisResponse(submission.Id, "pending_review", s.Clock.GetUtcNow()));
            }
        });
    }
}
