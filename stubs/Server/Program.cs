// Stand-in for the real cloud, owner consultation, e-invoicing (FNE, e-MECeF) and update servers, written from the
// program's own clients (Services/Cloud/CloudApiClient.cs, Services/Consultation/ConsultationClient.cs,
// Services/Fiscal/*Provider.cs, Services/Distribution/UpdateService*.cs). In memory; e-mails go to the log.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MgpStubServer;

// Runs an HTTPS server (Kestrel, certificate read from PEM files, request bodies capped at 64 MiB)
// that answers the program's cloud, owner-space, FNE, e-MECeF and update calls from the in-memory
// Store plus a few local dictionaries and counters. Handlers that touch shared state do their work
// inside lock (store.Gate), most of them through Locked, which passes an IResult through and wraps
// any other returned object as JSON. Failures travel as ApiError exceptions: the first middleware
// turns these, and JsonException or InvalidOperationException raised before the response starts,
// into a {code, error} body. ApiError keeps its own status and the other two get 400. Owner-space
// snapshot reads are renamed by OwnerView and OwnerData from the device's snake_case fields to the
// page field names.
var builder = WebApplication.CreateBuilder(args);
var root = builder.Environment.ContentRootPath;
var certFile = builder.Configuration["CertFile"] ?? Path.Combine(root, "cert", "server.crt");
var keyFile = builder.Configuration["KeyFile"] ?? Path.Combine(root, "cert", "server.key");
var manifestFile = builder.Configuration["Manifest"];
builder.Logging.ClearProviders().AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; })
    .AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
    k.ConfigureHttpsDefaults(h => h.ServerCertificate = X509Certificate2.CreateFromPemFile(certFile, keyFile));
});
var app = builder.Build();
var log = app.Logger;
var store = new Store(line => log.LogInformation("{Line}", line), builder.Configuration["MailLog"] ?? Path.Combine(root, "mail.log"));
var S = Json.S;

// Erreurs uniformes {code, error} ; en-tête de contrat sur chaque réponse.
app.Use(async (ctx, next) =>
{
    ctx.Response.Headers["X-Mgp-Contract"] = "1.4";
    try { await next(ctx); }
    catch (Exception ex) when (ex is ApiError or JsonException or InvalidOperationException && !ctx.Response.HasStarted)
    {
        var (status, code) = ex is ApiError a ? (a.Status, a.Code) : (400, "REQUETE_INVALIDE");
        if (ex is not ApiError) log.LogInformation("{Path} : requête refusée ({Error})", ctx.Request.Path, ex.Message);
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { code, error = ex.Message });
    }
});

static async Task<JsonObject> Body(HttpContext c)
    => await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? throw new ApiError(400, "REQUETE_INVALIDE", "Corps JSON attendu.");
static string? Bearer(HttpContext c)
{
    var h = c.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
}
Device Dev(HttpContext c) => store.DeviceFor(Bearer(c)) ?? throw new ApiError(401, "JETON_INVALIDE", "Jeton invalide.");
OwnerSession Owner(HttpContext c) => store.SessionFor(Bearer(c)) ?? throw new ApiError(401, "JETON_INVALIDE", "Jeton invalide.");
IResult Locked(Func<object?> work) { lock (store.Gate) { var r = work(); return r as IResult ?? Results.Json(r ?? new { }); } }

JsonObject Pairing(Tenant t, Device d) => new()
{
    ["deviceId"] = d.Id, ["deviceSecret"] = d.Secret, ["role"] = d.Role, ["tenantId"] = t.Id, ["tenantName"] = t.Name,
    ["tenantStatus"] = t.Status, ["deviceCode"] = d.Code, ["seriesHighWaterMarks"] = new JsonArray(),
};
JsonObject Company(Tenant t)
{
    var c = (JsonObject)t.Company.DeepClone();
    c["tenantId"] = t.Id; c["id"] = t.Id; c["name"] = t.Name; c["currency"] = t.Currency;
    return c;
}
JsonObject MemberDto(Member m) => new()
{
    ["id"] = m.Id, ["email"] = m.User.Email, ["name"] = m.User.Name, ["role"] = m.Role, ["status"] = m.EffectiveStatus,
    ["invitedAt"] = Store.Iso(m.InvitedAt), ["activatedAt"] = Store.Iso(m.ActivatedAt),
    ["invitationExpiresAt"] = Store.Iso(m.InvitationExpiresAt), ["language"] = m.Language, ["lastLoginAt"] = Store.Iso(m.LastLoginAt),
};
Member MemberOf(Device d, string id)
    => store.Members.FirstOrDefault(m => m.Id == id && m.TenantId == d.TenantId) ?? throw new ApiError(404, "MEMBRE_INCONNU", "Membre inconnu.");
Backup BackupOf(Device d, string id)
    => store.Tenants[d.TenantId].Backups.GetValueOrDefault(id) ?? throw new ApiError(404, "SAUVEGARDE_INCONNUE", "Sauvegarde inconnue.");
Challenge CheckCode(string? challengeId, string? code, string kind)
{
    if (challengeId == null || !store.Challenges.TryGetValue(challengeId, out var ch) || ch.Kind != kind)
        throw new ApiError(400, "CODE_INVALIDE", "Code invalide.");
    if (ch.Expires < DateTime.UtcNow) { store.Challenges.Remove(ch.Id); throw new ApiError(400, "CODE_EXPIRE", "Code expiré."); }
    if (ch.Code != code?.Trim())
    {
        if (++ch.Attempts >= 5) store.Challenges.Remove(ch.Id);
        throw new ApiError(400, "CODE_INVALIDE", "Code invalide.");
    }
    store.Challenges.Remove(ch.Id);
    return ch;
}
void Invite(Tenant t, Member m, bool newPassword)
{
    m.Status = "invite"; m.InvitedAt = DateTime.UtcNow; m.InvitationExpiresAt = DateTime.UtcNow.AddDays(7); m.UpdatedAt = DateTime.UtcNow;
    string? pwd = null;
    if (newPassword) { pwd = Store.NewCode(10); m.User.Password = pwd; m.User.MustChangePassword = true; }
    store.Mail(m.User.Email, $"Invitation à rejoindre « {t.Name} »",
        $"role={m.Role} login={m.User.Email}" + (pwd != null ? $" password={pwd}" : ""));
}

// ══ API cloud (CloudApiClient) ══════════════════════════════════════════

app.MapGet("/api/status", () => Results.Json(new
{
    serverTimeUtc = Store.Iso(DateTime.UtcNow), apiVersion = "1.4", contractVersion = "1.4",
    cloudTermsVersion = "2026-11", privacyPolicyVersion = "2026-11",
}));

app.MapPost("/api/signup/start", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var email = S(req, "email")?.Trim() ?? throw new ApiError(400, "REQUETE_INVALIDE", "E-mail manquant.");
        if (store.Users.ContainsKey(email)) throw new ApiError(409, "COMPTE_EXISTANT", "Un compte existe déjà pour cet e-mail.");
        var ch = new Challenge { Kind = "signup", Email = email, Request = req };
        store.Challenges[ch.Id] = ch;
        store.Mail(email, "Code de confirmation d'inscription", "code=" + ch.Code);
        return new { challengeId = ch.Id, expiresInSeconds = 600, maskedEmail = Store.Mask(email) };
    });
});

app.MapPost("/api/signup/confirm", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        if (S(req, "password") is not { } password) throw new ApiError(400, "REQUETE_INVALIDE", "Mot de passe manquant.");
        var ch = CheckCode(S(req, "challengeId"), S(req, "code"), "signup");
        var (t, d) = store.CreateTenant(ch.Request!, password);
        return Pairing(t, d);
    });
});

app.MapPost("/api/signup/auto", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        if (S(req, "password") == null && S(req, "passwordHash") == null) throw new ApiError(400, "REQUETE_INVALIDE", "Mot de passe manquant.");
        var (t, d) = store.CreateTenant(req, S(req, "password"));
        return Pairing(t, d);
    });
});

app.MapPost("/api/auth/auto-pair", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var user = store.CheckPassword(S(req, "email"), S(req, "password"));
        var m = store.ActiveMembership(user);
        var t = store.Tenants[m.TenantId];
        store.Activate(m);
        return Pairing(t, store.NewDevice(t, req, store.RoleForNewDevice(t)));
    });
});

app.MapPost("/api/pairing/redeem", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var code = (S(req, "code") ?? "").Trim().ToUpperInvariant();
        if (store.TakeoverCodes.TryGetValue(code, out var tk) && tk.Expires > DateTime.UtcNow)
        {
            store.TakeoverCodes.Remove(code);
            var t = store.Tenants[tk.TenantId];
            return Pairing(t, store.NewDevice(t, req, "principal"));
        }
        var tenant = store.Tenants.Values.FirstOrDefault(t => t.InviteCode == code)
            ?? throw new ApiError(404, "CODE_INVALIDE", "Code d'invitation inconnu.");
        return Pairing(tenant, store.NewDevice(tenant, req, store.RoleForNewDevice(tenant)));
    });
});

app.MapPost("/api/auth/login", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var user = store.CheckPassword(S(req, "email"), S(req, "password"));
        var m = store.ActiveMembership(user);
        store.Activate(m);
        return new JsonObject
        {
            ["user"] = new JsonObject { ["email"] = user.Email, ["nom"] = user.Name, ["role"] = m.Role, ["mustChangePassword"] = user.MustChangePassword },
            ["company"] = Company(store.Tenants[m.TenantId]),
            ["token"] = Store.NewSecret(),
        };
    });
});

app.MapPost("/api/auth/change-password", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var user = store.CheckPassword(S(req, "email"), S(req, "currentPassword"));
        user.Password = S(req, "newPassword") ?? throw new ApiError(400, "REQUETE_INVALIDE", "Nouveau mot de passe manquant.");
        user.MustChangePassword = false;
        return new { };
    });
});

app.MapPost("/api/auth/device-token", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var (token, ttl) = store.IssueDeviceToken(S(req, "deviceId"), S(req, "deviceSecret"));
        return new { token, expiresInSeconds = ttl };
    });
});

app.MapPost("/api/sync/events", async (HttpContext c) =>
{
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    if (ms.Length > 1024 * 1024) throw new ApiError(413, "LOT_TROP_VOLUMINEUX", "Lot supérieur à 1 Mio.");
    var req = JsonNode.Parse(ms.ToArray()) as JsonObject;
    var events = req?["events"] as JsonArray ?? throw new ApiError(400, "REQUETE_INVALIDE", "Liste d'événements attendue.");
    return Locked(() => store.PostEvents(Dev(c), events));
});

app.MapGet("/api/sync/events/state", (HttpContext c) => Locked(() =>
{
    var d = Dev(c);
    var state = store.SeqState(store.Tenants[d.TenantId], d);
    state["deviceId"] = d.Id; state["deviceCode"] = d.Code; state["seriesHighWaterMarks"] = new JsonArray();
    return state;
}));

app.MapGet("/api/sync/events/series", (HttpContext c) => Locked(() => { Dev(c); return new { seriesHighWaterMarks = Array.Empty<object>() }; }));

// Opérations reçues après une sauvegarde (celles du poste au-delà de sa séquence, celles des autres après sa date).
app.MapGet("/api/sync/events/recent", (HttpContext c, string? afterBackup, long? afterId) => Locked(() =>
{
    var d = Dev(c);
    var t = store.Tenants[d.TenantId];
    var b = afterBackup != null ? t.Backups.GetValueOrDefault(afterBackup) : null;
    var list = t.Events.Where(e => e.Id > (afterId ?? 0) && (b == null
        || (e.DeviceId == b.DeviceId ? e.DeviceSeq > b.LastDeviceSeq : e.ReceivedAt > b.CreatedAt))).Take(101).ToList();
    var page = list.Take(100).Select(e =>
    {
        JsonObject? p = null;
        try { p = JsonNode.Parse(e.Payload) as JsonObject; } catch (JsonException) { }
        return new JsonObject
        {
            ["id"] = e.Id, ["deviceId"] = e.DeviceId, ["deviceSeq"] = e.DeviceSeq, ["type"] = e.Type, ["occurredAt"] = e.OccurredAt,
            ["summary"] = new JsonObject
            {
                ["numero"] = S(p, "number") ?? S(p, "numero"),
                ["montant"] = Json.D(p?["totals"] as JsonObject, "ttc") ?? Json.D(p, "amount"),
                ["tiers"] = S(p?["customer"] as JsonObject, "name") ?? S(p?["supplier"] as JsonObject, "name"),
            },
        };
    }).ToList();
    return new JsonObject
    {
        ["events"] = new JsonArray(page.ToArray<JsonNode?>()),
        ["truncated"] = list.Count > 100,
        ["nextAfterId"] = list.Count > 100 ? page[^1]["id"]!.GetValue<long>() : null,
    };
}));

// Pull : tout ce qui a changé depuis le curseur, écrit par un autre poste (tout, sans curseur), paginé.
app.MapGet("/api/sync/pull", (HttpContext c, int? limit, int? offset, long? sinceTimestampUtc) => Locked(() =>
{
    var d = Dev(c);
    var t = store.Tenants[d.TenantId];
    d.LastSyncAt = DateTime.UtcNow;
    int lim = Math.Clamp(limit ?? 200, 1, 500), off = Math.Max(0, offset ?? 0);
    var since = sinceTimestampUtc is > 0 ? sinceTimestampUtc : null;
    var all = Store.PullKinds.SelectMany(k => (t.Records.GetValueOrDefault(k)?.Values ?? Enumerable.Empty<Rec>())
            .Where(r => since == null || (r.Ts >= since && r.Device != d.Id)).OrderBy(r => r.Order).Select(r => (k, r)))
        .ToList();
    var page = all.Skip(off).Take(lim).ToList();
    var now = DateTime.UtcNow;
    var result = new JsonObject
    {
        ["tenantId"] = t.Id, ["tenantName"] = t.Name, ["deviceId"] = d.Id, ["deviceCode"] = d.Code, ["deviceRole"] = d.Role,
        ["sinceTimestampUtc"] = since ?? 0, ["offset"] = off, ["limit"] = lim,
        ["hasMore"] = off + page.Count < all.Count, ["nextOffset"] = off + page.Count,
        ["serverTimeUtc"] = Store.Iso(now), ["serverTimestampUtc"] = Store.Unix(now),
        ["commissioning"] = t.Commissioning?.DeepClone(),
        ["company"] = Company(t),
        ["lastStockPushId"] = d.LastStockPushId,
    };
    result["members"] = new JsonArray(off > 0 ? [] : store.Members.Where(m => m.TenantId == t.Id).Select(m => (JsonNode?)new JsonObject
    {
        ["id"] = m.Id, ["email"] = m.User.Email, ["name"] = m.User.Name, ["role"] = m.Role,
        ["cloudRole"] = m.IsOwner ? "Proprietaire" : m.Role, ["status"] = m.EffectiveStatus,
        ["invitedAtUtc"] = Store.Iso(m.InvitedAt), ["activatedAtUtc"] = Store.Iso(m.ActivatedAt), ["lastLoginAtUtc"] = Store.Iso(m.LastLoginAt),
    }).ToArray());
    foreach (var k in Store.PullKinds)
        result["updated" + char.ToUpperInvariant(k[0]) + k[1..]] = new JsonArray(page.Where(p => p.k == k).Select(p => p.r.Data.DeepClone()).ToArray());
    return result;
}));

// Push du catalogue et des documents : chaque liste est rangée telle que le pull la rendra.
app.MapPost("/api/sync/catalog", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var d = Dev(c);
        var t = store.Tenants[d.TenantId];
        IEnumerable<JsonObject> List(string name) => (req[name] as JsonArray)?.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()) ?? [];
        int Put(string kind, string list, Func<JsonObject, string?> key, Action<JsonObject>? shape = null)
        {
            var n = 0;
            foreach (var o in List(list))
            {
                if (key(o) is not { Length: > 0 } k) continue;
                if (o["isArchived"] is JsonValue arch) o["isActive"] = !arch.GetValue<bool>();
                if (o["uid"] is JsonValue uid) o["externalUid"] = uid.DeepClone();
                shape?.Invoke(o);
                if (store.Upsert(t, kind, k, o, d)) n++;
            }
            return n;
        }
        var products = Put("products", "products", o => S(o, "reference") ?? S(o, "barcode") ?? S(o, "name"), o =>
        {
            // Un écart de stock s'ajoute au stock du cloud ; sans écart, la quantité envoyée fait foi.
            var key = S(o, "reference") ?? S(o, "barcode") ?? S(o, "name");
            if (Json.D(o, "stockDelta") is { } delta && t.Records.GetValueOrDefault("products")?.GetValueOrDefault(key!) is { } prev)
                o["stockQuantity"] = (Json.D(prev.Data, "stockQuantity") ?? 0) + delta;
        });
        var customers = Put("customers", "customers", o => S(o, "uid") ?? S(o, "fullName"));
        var suppliers = Put("suppliers", "suppliers", o => S(o, "uid") ?? S(o, "name"));
        var sales = Put("sales", "sales", o => S(o, "saleUid") ?? S(o, "saleNumber"));
        var docs = Put("salesDocuments", "salesDocuments", o => S(o, "documentUid"));
        foreach (var uid in (req["deletedDraftUids"] as JsonArray)?.Select(x => x?.GetValue<string>()) ?? [])
            if (uid != null && t.Records.GetValueOrDefault("salesDocuments")?.GetValueOrDefault(uid) is { } doc)
            {
                var copy = JsonNode.Parse(doc.Source)!.AsObject();
                copy["isDeleted"] = true;
                if (store.Upsert(t, "salesDocuments", uid, copy, d)) docs++;
            }
        var modules = Put("moduleRecords", "moduleRecords", o => S(o, "moduleType") is { } mt && S(o, "recordKey") is { } rk ? mt + "|" + rk : null,
            o => o["payloadHash"] = Store.Sha256Hex(S(o, "payloadJson") ?? "{}"));
        if (req["company"] is JsonObject company)
        {
            foreach (var (k, v) in company) if (v != null && k != "name") t.Company[k] = v.DeepClone();
            t.Name = S(company, "name") ?? t.Name;
        }
        if (req["commissioning"] is JsonObject com) t.Commissioning = (JsonObject)com.DeepClone();
        foreach (var login in List("memberLogins"))
            if (store.Members.FirstOrDefault(m => m.TenantId == t.Id && string.Equals(m.User.Email, S(login, "email"), StringComparison.OrdinalIgnoreCase)) is { } m)
                m.LastLoginAt = Json.T(login, "lastLoginAtUtc") ?? m.LastLoginAt;
        if (S(req, "stockPushId") is { } push) d.LastStockPushId = push;
        d.LastSyncAt = DateTime.UtcNow;
        var now = DateTime.UtcNow;
        return new
        {
            productsUpserted = products, customersUpserted = customers, suppliersUpserted = suppliers,
            salesUpserted = sales, salesDocumentsUpserted = docs, moduleRecordsUpserted = modules,
            commissioningStatus = S(t.Commissioning, "status") ?? "NonDemarree",
            serverTimeUtc = Store.Iso(now), serverTimestampUtc = Store.Unix(now),
        };
    });
});

// Instantanés : remplacés seulement par une version plus récente.
app.MapPut("/api/sync/snapshots/{kind}", async (HttpContext c, string kind) =>
{
    var body = await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync();
    var o = JsonNode.Parse(body) as JsonObject ?? throw new ApiError(400, "REQUETE_INVALIDE", "Instantané illisible.");
    return Locked(() =>
    {
        var t = store.Tenants[Dev(c).TenantId];
        var version = Json.L(o, "version") ?? 0;
        if (t.Snapshots.TryGetValue(kind, out var old) && old.Version >= version)
            throw new ApiError(409, "VERSION_PERIMEE", "Une version plus récente est déjà enregistrée.");
        t.Snapshots[kind] = new Snap
        {
            Kind = kind, Body = body, Version = version, SchemaVersion = (int)(Json.L(o, "schemaVersion") ?? Json.L(o, "schema") ?? 1),
            GeneratedAt = Json.T(o, "generatedAt") ?? Json.T(o, "generated_at") ?? DateTime.UtcNow, StoredAt = DateTime.UtcNow,
        };
        return new { kind, version, storedAt = Store.Iso(DateTime.UtcNow) };
    });
});

app.MapGet("/api/tenant/info", (HttpContext c) => Locked(() => Company(store.Tenants[Dev(c).TenantId])));

// Configuration publiée (instantané « configuration ») : pour le poste, ou pour le propriétaire (?tenantId=).
app.MapGet("/api/config", (HttpContext c, string? tenantId) => Locked(() =>
{
    var token = Bearer(c);
    var tenant = store.DeviceFor(token) is { } d ? store.Tenants[d.TenantId]
        : store.SessionFor(token) is { } s && store.MembershipsOf(s.User).Any(m => m.TenantId == tenantId) ? store.Tenants[tenantId!]
        : throw new ApiError(401, "JETON_INVALIDE", "Jeton invalide.");
    return tenant.Snapshots.TryGetValue("configuration", out var snap)
        ? Results.Content(snap.Body, "application/json")
        : throw new ApiError(404, "INSTANTANE_INTROUVABLE", "Aucune configuration publiée.");
}));

// ── Personnel et ordinateurs ──
app.MapGet("/api/members", (HttpContext c) => Locked(() =>
{
    var d = Dev(c);
    return new JsonArray(store.Members.Where(m => m.TenantId == d.TenantId).Select(m => (JsonNode?)MemberDto(m)).ToArray());
}));

app.MapPost("/api/members/invitations", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var d = Dev(c);
        var t = store.Tenants[d.TenantId];
        var email = S(req, "email")?.Trim() ?? throw new ApiError(400, "REQUETE_INVALIDE", "E-mail manquant.");
        var user = store.Users.GetValueOrDefault(email);
        var m = user == null ? null : store.Members.FirstOrDefault(x => x.TenantId == t.Id && x.User == user);
        if (m != null && m.EffectiveStatus is "actif" or "suspendu")
            throw new ApiError(409, "MEMBRE_EXISTANT", "Ce membre a déjà un accès.");
        var fresh = user == null;
        user ??= store.Users[email] = new User { Email = email, Name = S(req, "name") ?? email };
        if (m == null) store.Members.Add(m = new Member { TenantId = t.Id, User = user });
        m.Role = S(req, "role") ?? m.Role;
        m.Language = S(req, "language") ?? m.Language;
        user.Language = m.Language ?? user.Language;
        Invite(t, m, fresh || m.ActivatedAt == null);
        return MemberDto(m);
    });
});

app.MapPost("/api/members/{id}/{action}", (HttpContext c, string id, string action) => Locked(() =>
{
    var d = Dev(c);
    var m = MemberOf(d, id);
    if (m.IsOwner && action is "suspend" or "revoke") throw new ApiError(409, "ACTION_IMPOSSIBLE", "Le propriétaire ne peut pas perdre son accès.");
    switch (action)
    {
        case "resend": Invite(store.Tenants[d.TenantId], m, m.ActivatedAt == null); break;
        case "suspend": m.Status = "suspendu"; break;
        case "reactivate": m.Status = m.ActivatedAt == null ? "invite" : "actif"; break;
        case "revoke": m.Status = "revoque"; break;
        default: throw new ApiError(400, "REQUETE_INVALIDE", "Action inconnue.");
    }
    if (m.Status is "suspendu" or "revoque")
        foreach (var s in store.Sessions.Where(s => s.User == m.User)) s.Closed = true;
    m.UpdatedAt = DateTime.UtcNow;
    return MemberDto(m);
}));

app.MapPut("/api/members/{id}/role", async (HttpContext c, string id) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var m = MemberOf(Dev(c), id);
        m.Role = S(req, "role") ?? throw new ApiError(400, "REQUETE_INVALIDE", "Rôle manquant.");
        m.UpdatedAt = DateTime.UtcNow;
        return MemberDto(m);
    });
});

app.MapGet("/api/members/computers", (HttpContext c) => Locked(() =>
{
    var d = Dev(c);
    var members = store.Members.Where(m => m.TenantId == d.TenantId).ToList();
    return new
    {
        devices = store.Devices.Values.Where(x => x.TenantId == d.TenantId).OrderBy(x => x.Code).Select(x => new
        {
            id = x.Id, name = x.Name, role = x.Role, isActive = !x.Revoked, registeredAt = Store.Iso(x.RegisteredAt),
            lastSyncAt = Store.Iso(x.LastSyncAt), softwareVersion = x.SoftwareVersion,
        }),
        sessions = store.Sessions.Where(s => !s.Closed && members.Any(m => m.User == s.User)).Select(s => new
        {
            id = s.Id, email = s.User.Email, role = members.First(m => m.User == s.User) is var m && m.IsOwner ? "Proprietaire" : m.Role,
            deviceName = s.DeviceName, createdAt = Store.Iso(s.CreatedAt), lastSeenAt = Store.Iso(s.LastSeenAt), rememberDevice = s.RememberDevice,
        }),
    };
}));

app.MapDelete("/api/members/computers/sessions/{id}", (HttpContext c, string id) => Locked(() =>
{
    var d = Dev(c);
    var s = store.Sessions.FirstOrDefault(s => s.Id == id && store.Members.Any(m => m.TenantId == d.TenantId && m.User == s.User))
        ?? throw new ApiError(404, "SESSION_INCONNUE", "Session inconnue.");
    s.Closed = true;
    return new { };
}));

app.MapPost("/api/members/computers/devices/{id}/revoke", (HttpContext c, string id) => Locked(() =>
{
    var d = Dev(c);
    var target = store.Devices.GetValueOrDefault(id) is { } x && x.TenantId == d.TenantId ? x
        : throw new ApiError(404, "POSTE_INCONNU", "Poste inconnu.");
    target.RevokedAt ??= DateTime.UtcNow;
    log.LogInformation("poste révoqué {Code} « {Name} »", target.Code, target.Name);
    return new { };
}));

// ── Sauvegardes : annonce, blocs vérifiés, finalisation, liste, téléchargement avec Range ──
app.MapPost("/api/backups", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var d = Dev(c);
        var size = Json.L(req, "sizeBytes") ?? 0;
        if (size <= 0 || S(req, "sha256") == null) throw new ApiError(400, "REQUETE_INVALIDE", "Taille ou empreinte manquante.");
        const int chunk = 512 * 1024;
        var b = new Backup
        {
            DeviceId = d.Id, SizeBytes = size, Sha256 = S(req, "sha256")!.ToLowerInvariant(),
            CreatedAt = Json.T(req, "createdAt") ?? DateTime.UtcNow, AppVersion = S(req, "appVersion"),
            DbSchemaVersion = (int)(Json.L(req, "dbSchemaVersion") ?? 0), FormatVersion = (int)(Json.L(req, "formatVersion") ?? 1),
            LastDeviceSeq = Json.L(req, "lastDeviceSeq") ?? 0, Reason = S(req, "reason"),
            ChunkSize = chunk, TotalChunks = (int)((size + chunk - 1) / chunk), ExpiresAt = DateTime.UtcNow.AddDays(2),
        };
        b.Chunks = new byte[b.TotalChunks][];
        store.Tenants[d.TenantId].Backups[b.Id] = b;
        return new { backupId = b.Id, uploadChunkSize = b.ChunkSize, totalChunks = b.TotalChunks, expiresAt = Store.Iso(b.ExpiresAt) };
    });
});

app.MapPut("/api/backups/{id}/chunks/{index:int}", async (HttpContext c, string id, int index) =>
{
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    var data = ms.ToArray();
    return Locked(() =>
    {
        var b = BackupOf(Dev(c), id);
        if (b.Blob != null) throw new ApiError(409, "SAUVEGARDE_TERMINEE", "Sauvegarde déjà finalisée.");
        if (index < 0 || index >= b.TotalChunks) throw new ApiError(400, "REQUETE_INVALIDE", "Bloc hors plan.");
        var expected = (int)Math.Min(b.ChunkSize, b.SizeBytes - (long)index * b.ChunkSize);
        if (data.Length != expected) throw new ApiError(400, "REQUETE_INVALIDE", $"Bloc de {data.Length} octets, {expected} attendus.");
        if (!string.Equals(Store.Sha256Hex(data), c.Request.Headers["X-Chunk-Sha256"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
            throw new ApiError(422, "EMPREINTE_INVALIDE", "Empreinte du bloc invalide.");
        b.Chunks[index] = data;
        return new { backupId = b.Id, index, received = b.Chunks.Count(x => x != null) };
    });
});

object BackupStatus(Backup b) => new
{
    backupId = b.Id, status = b.Status, sizeBytes = b.SizeBytes, sha256 = b.Sha256, uploadChunkSize = b.ChunkSize,
    totalChunks = b.TotalChunks, receivedChunks = Enumerable.Range(0, b.TotalChunks).Where(i => b.Blob != null || b.Chunks[i] != null),
    expiresAt = Store.Iso(b.ExpiresAt), createdAt = Store.Iso(b.CreatedAt),
};

app.MapGet("/api/backups/{id}", (HttpContext c, string id) => Locked(() => BackupStatus(BackupOf(Dev(c), id))));

app.MapPost("/api/backups/{id}/complete", (HttpContext c, string id) => Locked(() =>
{
    var b = BackupOf(Dev(c), id);
    if (b.Blob == null)
    {
        if (b.Chunks.Any(x => x == null)) throw new ApiError(409, "BLOCS_MANQUANTS", "Des blocs manquent encore.");
        var blob = b.Chunks.SelectMany(x => x!).ToArray();
        if (Store.Sha256Hex(blob) != b.Sha256)
        {
            b.Chunks = new byte[b.TotalChunks][];
            throw new ApiError(422, "EMPREINTE_INVALIDE", "Le fichier assemblé ne correspond pas à l'empreinte annoncée.");
        }
        b.Blob = blob;
        b.Chunks = [];
        log.LogInformation("sauvegarde {Id} reçue ({Size} octets)", b.Id, b.SizeBytes);
    }
    return new { backupId = b.Id, status = b.Status, sha256 = Store.Sha256Hex(b.Blob) };
}));

app.MapGet("/api/backups", (HttpContext c) => Locked(() =>
    store.Tenants[Dev(c).TenantId].Backups.Values.Where(b => b.Blob != null).OrderByDescending(b => b.CreatedAt).Select(b => new
    {
        backupId = b.Id, createdAt = Store.Iso(b.CreatedAt), sizeBytes = b.SizeBytes, sha256 = b.Sha256, appVersion = b.AppVersion,
        dbSchemaVersion = b.DbSchemaVersion, formatVersion = b.FormatVersion, deviceId = b.DeviceId, lastDeviceSeq = b.LastDeviceSeq, reason = b.Reason,
    }).ToList()));

app.MapGet("/api/backups/{id}/download", (HttpContext c, string id) => Locked(() =>
{
    var b = BackupOf(Dev(c), id);
    return b.Blob == null ? throw new ApiError(409, "SAUVEGARDE_INCOMPLETE", "Sauvegarde non finalisée.")
        : Results.Bytes(b.Blob, "application/octet-stream", enableRangeProcessing: true);
}));

// ── Médias dédupliqués par empreinte ──
app.MapPost("/api/media/manquants", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var t = store.Tenants[Dev(c).TenantId];
        var missing = (req["elements"] as JsonArray)?.OfType<JsonObject>()
            .Where(e => !t.Media.ContainsKey(S(e, "genre") + "/" + S(e, "sha256")?.ToLowerInvariant()))
            .Select(e => new { genre = S(e, "genre"), sha256 = S(e, "sha256") }).ToList() ?? [];
        return new { manquants = missing };
    });
});

app.MapPut("/api/media/{genre}/{sha256}", async (HttpContext c, string genre, string sha256) =>
{
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    var data = ms.ToArray();
    return Locked(() =>
    {
        var t = store.Tenants[Dev(c).TenantId];
        if (Store.Sha256Hex(data) != sha256.ToLowerInvariant()) throw new ApiError(422, "EMPREINTE_INVALIDE", "Empreinte du média invalide.");
        t.Media[genre + "/" + sha256.ToLowerInvariant()] = data;
        return new { };
    });
});

app.MapGet("/api/media/{genre}/{sha256}", (HttpContext c, string genre, string sha256) => Locked(() =>
    store.Tenants[Dev(c).TenantId].Media.TryGetValue(genre + "/" + sha256.ToLowerInvariant(), out var data)
        ? Results.Bytes(data, "application/octet-stream")
        : throw new ApiError(404, "MEDIA_INTROUVABLE", "Média absent.")));

// ══ Espace propriétaire (ConsultationClient) ════════════════════════════

object Tokens(OwnerSession s) => new
{
    accessToken = s.AccessToken, expiresInSeconds = (int)(s.AccessExpires - DateTime.UtcNow).TotalSeconds, refreshToken = s.RefreshToken,
    refreshExpiresAt = Store.Iso(s.RefreshExpires), sessionId = s.Id, mustChangePassword = s.User.MustChangePassword,
};
Tenant OwnerTenant(OwnerSession s, string tenantId)
    => store.MembershipsOf(s.User).Any(m => m.TenantId == tenantId && m.EffectiveStatus == "actif") && store.Tenants.TryGetValue(tenantId, out var t)
        ? t : throw new ApiError(403, "ACCES_REFUSE", "Boutique non accessible.");
string[] readable = ["dashboard", "sales_daily", "cash_sessions_recent", "stock", "receivables", "payables", "treasury",
    "income_statement_monthly", "trial_balance_monthly", "expenses_by_nature", "system_health"];

app.MapPost("/api/owner/login", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var user = store.CheckPassword(S(req, "email"), S(req, "password"));
        store.ActiveMembership(user);
        var ch = new Challenge { Kind = "owner", Email = user.Email };
        store.Challenges[ch.Id] = ch;
        store.Mail(user.Email, "Code de connexion à l'espace propriétaire", "code=" + ch.Code);
        return new { challengeId = ch.Id, expiresInSeconds = 600, maskedEmail = Store.Mask(user.Email) };
    });
});

app.MapPost("/api/owner/login/verify", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var ch = CheckCode(S(req, "challengeId"), S(req, "code"), "owner");
        var user = store.Users[ch.Email];
        foreach (var m in store.MembershipsOf(user).Where(m => m.EffectiveStatus == "invite")) store.Activate(m);
        var s = store.OpenSession(user, S(req, "deviceName"), Json.B(req, "rememberDevice") ?? false, c.Connection.RemoteIpAddress?.ToString() ?? "");
        return Tokens(s);
    });
});

app.MapPost("/api/owner/token/refresh", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var s = store.Sessions.FirstOrDefault(x => x.RefreshToken == S(req, "refreshToken"));
        if (s == null || s.Closed || s.RefreshExpires < DateTime.UtcNow) throw new ApiError(401, "SESSION_FERMEE", "Session fermée.");
        store.Renew(s);
        s.LastSeenAt = DateTime.UtcNow;
        return Tokens(s);
    });
});

app.MapPost("/api/owner/password/forgot", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        if (S(req, "email")?.Trim() is { } email && store.Users.TryGetValue(email, out var user))
        {
            foreach (var old in store.Challenges.Values.Where(x => x.Kind == "reset" && x.Email == user.Email).ToList()) store.Challenges.Remove(old.Id);
            var ch = new Challenge { Kind = "reset", Email = user.Email };
            store.Challenges[ch.Id] = ch;
            store.Mail(user.Email, "Réinitialisation du mot de passe", "code=" + ch.Code);
        }
        return new { };
    });
});

app.MapPost("/api/owner/password/reset", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var ch = store.Challenges.Values.FirstOrDefault(x => x.Kind == "reset" && string.Equals(x.Email, S(req, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
        CheckCode(ch?.Id, S(req, "code"), "reset");
        var user = store.Users[ch!.Email];
        user.Password = S(req, "newPassword") ?? throw new ApiError(400, "REQUETE_INVALIDE", "Nouveau mot de passe manquant.");
        user.MustChangePassword = false;
        foreach (var s in store.Sessions.Where(s => s.User == user)) s.Closed = true;
        return new { };
    });
});

app.MapPost("/api/owner/password/change", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() =>
    {
        var s = Owner(c);
        if (s.User.Password != S(req, "currentPassword")) throw new ApiError(400, "MOT_DE_PASSE_INCORRECT", "Mot de passe incorrect.");
        s.User.Password = S(req, "newPassword") ?? throw new ApiError(400, "REQUETE_INVALIDE", "Nouveau mot de passe manquant.");
        s.User.MustChangePassword = false;
        return new { };
    });
});

app.MapPut("/api/owner/language", async (HttpContext c) =>
{
    var req = await Body(c);
    return Locked(() => { Owner(c).User.Language = S(req, "language") ?? "fr"; return new { }; });
});

app.MapPost("/api/owner/logout", (HttpContext c) => Locked(() => { Owner(c).Closed = true; return new { }; }));

app.MapGet("/api/owner/me", (HttpContext c) => Locked(() =>
{
    var s = Owner(c);
    return new
    {
        ownerId = s.User.Id, email = s.User.Email, displayName = s.User.Name, sessionId = s.Id, language = s.User.Language,
        tenants = store.MembershipsOf(s.User).Where(m => m.EffectiveStatus == "actif").Select(m =>
        {
            var t = store.Tenants[m.TenantId];
            var principal = store.Devices.Values.Where(d => d.TenantId == t.Id && d.Role == "principal").OrderBy(d => d.Revoked).ThenByDescending(d => d.RegisteredAt).FirstOrDefault();
            var lastBackup = t.Backups.Values.Where(b => b.Blob != null).Select(b => (DateTime?)b.CreatedAt).Max();
            return new
            {
                tenantId = t.Id, name = t.Name, slug = t.Name.ToLowerInvariant().Replace(' ', '-'), status = t.Status, message = "",
                currency = t.Currency, lastSyncAt = Store.Iso(store.Devices.Values.Where(d => d.TenantId == t.Id).Max(d => d.LastSyncAt)),
                principal = principal == null ? null : new
                {
                    name = principal.Name, isActive = !principal.Revoked, revokedAt = Store.Iso(principal.RevokedAt),
                    lastSyncAt = Store.Iso(principal.LastSyncAt), softwareVersion = principal.SoftwareVersion,
                },
                lastCloudBackupAt = Store.Iso(lastBackup),
                role = m.IsOwner ? "Proprietaire" : m.Role,
                readableKinds = readable,
            };
        }).ToList(),
    };
}));

app.MapGet("/api/owner/tenants/{tenantId}/snapshots", (HttpContext c, string tenantId) => Locked(() =>
    OwnerTenant(Owner(c), tenantId).Snapshots.Values.OrderBy(x => x.Kind).Select(x => new
    {
        kind = x.Kind, version = x.Version, schemaVersion = x.SchemaVersion, generatedAt = Store.Iso(x.GeneratedAt), storedAt = Store.Iso(x.StoredAt),
    }).ToList()));

// Le poste envoie {kind, version, generated_at, period, schema, currency, app_version, body} (CloudSnapshotService) ;
// l'espace propriétaire lit {kind, version, generatedAt, schemaVersion, period, currency, sourceAppVersion, data} (ConsultationPages).
static string OwnerView(string body)
{
    if (JsonNode.Parse(body) is not JsonObject o || !o.ContainsKey("body")) return body;
    return new JsonObject
    {
        ["kind"] = o["kind"]?.DeepClone(), ["version"] = o["version"]?.DeepClone(), ["generatedAt"] = o["generated_at"]?.DeepClone(),
        ["schemaVersion"] = o["schema"]?.DeepClone(), ["period"] = o["period"]?.DeepClone(), ["currency"] = o["currency"]?.DeepClone(),
        ["sourceAppVersion"] = o["app_version"]?.DeepClone(), ["data"] = OwnerData(Json.S(o, "kind"), o["body"]),
    }.ToJsonString();
}

// Corps écrit par le poste (champs snake_case de CloudSnapshotService) → données lues par les pages (noms de
// ConsultationPages), type par type ; les valeurs passent telles quelles, seuls les noms changent.
static JsonNode? OwnerData(string? kind, JsonNode? body)
{
    if (body?.DeepClone() is not JsonObject d) return body?.DeepClone();
    Ren(d, ("active", "comptabiliteActive")); // { active = false } : comptabilité non activée
    switch (kind)
    {
        case "dashboard":
            Ren(d, ("ca_aujourdhui", "today"), ("ca_mois", "monthToDate"), ("depenses_mois", "depensesMoisHT"),
                ("tresorerie", "tresorerieTotal"), ("creances", "creancesTotal"), ("debiteurs", "nbClientsDebiteurs"),
                ("dettes", "dettesTotal"), ("stock_ruptures", "ruptures"), ("stock_alertes", "alertesStock"),
                ("stock_valeur", "stockValeur"), ("stock_valeur_vente", "stockValeurVente"));
            break;
        case "sales_daily":
            Ren(d, ("rows", "days"));
            foreach (var x in Items(d, "days"))
                Ren(x, ("jour", "date"), ("nb", "nbVentes"), ("ca_ht", "caHT"), ("ca_ttc", "caTTC"), ("avoirs", "avoirsTTC"));
            break;
        case "cash_sessions_recent":
            foreach (var x in Items(d, "sessions"))
                Ren(x, ("caissier", "ouvertePar"), ("fond", "fondCaisse"), ("especes_attendues", "attendu"), ("especes_comptees", "compte"));
            break;
        case "stock":
            Ren(d, ("valeur_cout", "valeurCout"), ("valeur_vente", "valeurVente"), ("nb_articles", "nbArticles"), ("tronque", "truncated"));
            foreach (var x in Items(d, "items"))
            {
                Ren(x, ("cout", "coutUnitaire"), ("prix_vente", "prixVente"), ("code_barre", "codeBarre"));
                Ren(x["product"] as JsonObject, ("nom", "name"));
                Ren(x["product"]?["variant"] as JsonObject, ("libelle", "name"));
            }
            break;
        case "receivables":
            Ren(d, ("nb_clients", "nbClients"), ("limited", "truncated"));
            // date_echeance porte ici MAX(DateVente) : la date du dernier achat du client.
            foreach (var x in Items(d, "items"))
                Ren(x, ("party", "customer"), ("reste", "soldeDu"), ("date_echeance", "dernierAchat"));
            break;
        case "payables":
            Ren(d, ("limited", "truncated"));
            foreach (var x in Items(d, "items"))
                Ren(x, ("party", "supplier"), ("date_echeance", "prochaineEcheance"));
            break;
        case "treasury":
            Ren(d, ("date", "asOf"), ("solde", "total"), ("comptes", "accounts"));
            break;
        case "income_statement_monthly":
            // totaux.produit = somme des (produits - charges) des mois : le résultat.
            Ren(d, ("fiscal_year", "exercice"));
            Ren(d["totaux"] as JsonObject, ("produit", "resultat"), ("net", "resultatNet"));
            break;
        case "trial_balance_monthly":
            Ren(d, ("fiscal_year", "exercice"));
            foreach (var x in Items(d, "months")) Ren(x, ("rows", "accounts"));
            break;
        case "expenses_by_nature":
            Ren(d, ("month", "mois"), ("year", "exercice"));
            foreach (var x in Items(d, "mois").Concat(Items(d, "exercice")))
                Ren(x, ("libelle", "nature"), ("group_code", "compte"), ("montant", "montantHT"));
            break;
        case "system_health":
            Ren(d, ("checked_at", "checkedAt"), ("last_backup_at", "lastBackupAt"), ("last_restore_test_at", "lastRestoreTestAt"),
                ("db_size_bytes", "dbSizeBytes"), ("outbox_pending", "outboxPending"), ("app_version", "appVersion"));
            foreach (var x in Items(d, "checks")) Ren(x, ("details", "message"));
            break;
    }
    return d;
}

static IEnumerable<JsonObject> Items(JsonObject o, string name)
    => o[name] is JsonArray a ? a.OfType<JsonObject>().ToList() : [];

static void Ren(JsonObject? o, params (string From, string To)[] names)
{
    if (o is null) return;
    foreach (var (from, to) in names)
        if (o.TryGetPropertyValue(from, out var value))
        {
            o.Remove(from);
            o[to] = value;
        }
}

app.MapGet("/api/owner/tenants/{tenantId}/snapshots/{kind}", (HttpContext c, string tenantId, string kind) => Locked(() =>
    OwnerTenant(Owner(c), tenantId).Snapshots.TryGetValue(kind, out var snap)
        ? Results.Content(OwnerView(snap.Body), "application/json")
        : throw new ApiError(404, "INSTANTANE_INTROUVABLE", "Instantané jamais produit.")));

// Reprise : un code à usage unique, valable 15 minutes, qui appaire le nouvel appareil comme principal.
app.MapPost("/api/owner/tenants/{tenantId}/takeover", (HttpContext c, string tenantId) => Locked(() =>
{
    var s = Owner(c);
    var t = OwnerTenant(s, tenantId);
    var m = store.MembershipsOf(s.User).First(x => x.TenantId == t.Id);
    if (!m.IsOwner && m.Role != "Administrateur") throw new ApiError(403, "ACCES_REFUSE", "Réservé au propriétaire ou à un administrateur.");
    var code = Store.NewCode(10);
    store.TakeoverCodes[code] = (t.Id, DateTime.UtcNow.AddMinutes(15));
    return new { code };
}));

app.MapGet("/api/owner/sessions", (HttpContext c) => Locked(() =>
{
    var me = Owner(c);
    return store.Sessions.Where(s => s.User == me.User && !s.Closed).Select(s => new
    {
        id = s.Id, deviceName = s.DeviceName, createdAt = Store.Iso(s.CreatedAt), lastSeenAt = Store.Iso(s.LastSeenAt),
        clientIp = s.ClientIp, rememberDevice = s.RememberDevice, current = s == me,
    }).ToList();
}));

app.MapDelete("/api/owner/sessions/{id}", (HttpContext c, string id) => Locked(() =>
{
    var me = Owner(c);
    (store.Sessions.FirstOrDefault(s => s.Id == id && s.User == me.User) ?? throw new ApiError(404, "SESSION_INCONNUE", "Session inconnue.")).Closed = true;
    return new { };
}));

app.MapDelete("/api/owner/sessions", (HttpContext c) => Locked(() =>
{
    var me = Owner(c);
    foreach (var s in store.Sessions.Where(s => s.User == me.User && s != me)) s.Closed = true;
    return new { };
}));

// ══ e-Facturation FNE (FneProvider) — base : https://127.0.0.1:PORT/fne ══════════

var fneInvoices = new Dictionary<string, List<(string Id, string? Reference, decimal Quantity, decimal Refunded)>>();
int fneCount = 0, stickers = 1000;
// Any non-empty bearer value is accepted, and its content is never compared with anything. The FNE
// and e-MECeF services reject API keys they do not know, so a wrong key passes here and would fail
// against them. A missing key gives 401 with the message under "message" for FNE or "errorDesc"
// for e-MECeF.
IResult? FiscalKey(HttpContext c, string field)
    => Bearer(c) is { Length: > 0 } ? null : Results.Json(new Dictionary<string, string> { [field] = "Clé d'API absente." }, statusCode: 401);

app.MapPost("/fne/external/invoices/sign", async (HttpContext c) =>
{
    if (FiscalKey(c, "message") is { } denied) return denied;
    var req = await Body(c);
    var items = (req["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
    if (items.Count == 0) return Results.Json(new { message = "La facture doit comporter au moins un article." }, statusCode: 400);
    lock (store.Gate)
    {
        var id = Store.NewId();
        var certified = items.Select(i => (Store.NewId(), S(i, "reference"), Json.D(i, "quantity") ?? 0, 0m)).ToList();
        fneInvoices[id] = certified;
        // The sticker balance and the reference counter are single process-wide values shared by
        // invoices and refunds of every caller. The balance starts at 1000, drops by one for each
        // call that succeeds, and sets "warning" once it is below 100.
        stickers--;
        var reference = $"{DateTime.UtcNow:yyyy}FNE{++fneCount:D7}";
        log.LogInformation("FNE : facture certifiée {Reference} ({Count} article(s))", reference, items.Count);
        return Results.Json(new
        {
            reference, token = $"https://{c.Request.Host}/fne/verification/{id}",
            invoice = new { id, reference, items = certified.Select(x => new { id = x.Item1, reference = x.Item2, quantity = x.Item3 }) },
            balance_sticker = stickers, warning = stickers < 100,
        });
    }
});

app.MapPost("/fne/external/invoices/{id}/refund", async (HttpContext c, string id) =>
{
    if (FiscalKey(c, "message") is { } denied) return denied;
    var req = await Body(c);
    lock (store.Gate)
    {
        if (!fneInvoices.TryGetValue(id, out var lines)) return Results.Json(new { message = "Facture d'origine inconnue." }, statusCode: 404);
        var asked = (req["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (asked.Count == 0) return Results.Json(new { message = "Avoir sans article." }, statusCode: 400);
        foreach (var a in asked)
        {
            var i = lines.FindIndex(l => l.Id == S(a, "reference"));
            var q = Json.D(a, "quantity") ?? 0;
            if (i < 0 || q <= 0 || lines[i].Refunded + q > lines[i].Quantity)
                return Results.Json(new { message = $"Article {S(a, "reference")} : quantité à rembourser invalide." }, statusCode: 400);
            lines[i] = lines[i] with { Refunded = lines[i].Refunded + q };
        }
        var refundId = Store.NewId();
        stickers--;
        var reference = $"{DateTime.UtcNow:yyyy}AV{++fneCount:D7}";
        return Results.Json(new
        {
            reference, token = $"https://{c.Request.Host}/fne/verification/{refundId}",
            invoice = new { id = refundId, reference, items = asked.Select(a => new { id = Store.NewId(), reference = S(a, "reference") }) },
            balance_sticker = stickers, warning = stickers < 100,
        });
    }
});

// ══ e-MECeF (EMecefProvider) — base : https://127.0.0.1:PORT/emecef ══════════

var mecefPending = new Dictionary<string, (JsonObject Invoice, JsonObject? Confirmation)>();
int mecefCount = 0;

// Every non-blank IFU is reported as used, under a name built from the IFU itself. The e-MECeF
// service looks the number up in its taxpayer records, so an unknown or mistyped IFU succeeds
// here.
app.MapGet("/emecef/api/ifu", (HttpContext c, string? ifu) =>
    FiscalKey(c, "errorDesc") ?? (string.IsNullOrWhiteSpace(ifu)
        ? Results.Json(new { errorDesc = "IFU manquant." }, statusCode: 400)
        : Results.Json(new { ifu, used = "true", name = "Contribuable " + ifu })));

app.MapPost("/emecef/api/invoice", async (HttpContext c) =>
{
    if (FiscalKey(c, "errorDesc") is { } denied) return denied;
    var req = await Body(c);
    var items = (req["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
    if (S(req, "ifu") == null) return Results.Json(new { errorCode = "1", errorDesc = "IFU du vendeur manquant." });
    if (items.Count == 0) return Results.Json(new { errorCode = "2", errorDesc = "La facture doit comporter au moins un article." });
    lock (store.Gate)
    {
        var uid = Store.NewId();
        mecefPending[uid] = (req, null);
        // The response carries only uid and a total of price × quantity over the items, with no
        // tax applied. The e-MECeF service also returns amounts per tax group; a client that reads
        // those fields gets nothing back from this server.
        var total = items.Sum(i => (Json.D(i, "price") ?? 0) * (Json.D(i, "quantity") ?? 0));
        return Results.Json(new { uid, total });
    }
});

app.MapPut("/emecef/api/invoice/{uid}/confirm", (HttpContext c, string uid) =>
{
    if (FiscalKey(c, "errorDesc") is { } denied) return denied;
    lock (store.Gate)
    {
        if (!mecefPending.TryGetValue(uid, out var inv)) return Results.Json(new { errorDesc = "Facture inconnue." }, statusCode: 404);
        // Confirmation is built once per uid. A repeated confirm returns the same code, counters
        // and QR string instead of a new number.
        if (inv.Confirmation == null)
        {
            var n = ++mecefCount;
            var code = string.Join("-", Enumerable.Range(0, 6).Select(_ => Store.NewCode(4)));
            var now = DateTime.UtcNow;
            inv.Confirmation = new JsonObject
            {
                ["codeMECeFDGI"] = code, ["nim"] = "ED04000001", ["counters"] = $"{n}/{n} FV",
                ["dateTime"] = now.ToString("dd/MM/yyyy HH:mm:ss"),
                ["qrCode"] = $"F;ED04000001;{code.Replace("-", "")};{S(inv.Invoice, "ifu")};{now:yyyyMMddHHmmss}",
            };
            mecefPending[uid] = inv;
            log.LogInformation("e-MECeF : facture confirmée {Code}", code);
        }
        return Results.Content(inv.Confirmation.ToJsonString(), "application/json");
    }
});

// ══ Mises à jour (UpdateService) : le manifeste donné (--Manifest), et les fichiers de son dossier ══
// Le serveur ne détient aucune clé de signature : le programme doit refuser ce manifeste.

app.MapGet("/updates/manifest.json", () => manifestFile is { } f && File.Exists(f)
    ? Results.File(Path.GetFullPath(f), "application/json")
    : Results.Json(new { code = "MANIFESTE_ABSENT", error = "Aucun manifeste donné (--Manifest)." }, statusCode: 404));

app.MapGet("/updates/{file}", (string file) =>
{
    var dir = manifestFile is { } f ? Path.GetDirectoryName(Path.GetFullPath(f)) : null;
    var path = dir == null || Path.GetFileName(file) != file ? null : Path.Combine(dir, file);
    return path != null && File.Exists(path)
        ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();
