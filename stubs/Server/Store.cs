// Stand-in for the real cloud / consultation / e-invoicing / update servers: the in-memory store that does their work.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MgpStubServer;

/// <summary>Erreur d'API rendue en {code, error} avec son statut HTTP.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class User
{
    public string Id = Store.NewId();
    public string Email = "";
    public string Name = "";
    public string? Password;
    public bool MustChangePassword;
    public string Language = "fr";
}

public sealed class Member
{
    public string Id = Store.NewId();
    public string TenantId = "";
    public User User = null!;
    public string Role = "Vendeur";
    public bool IsOwner;
    public string Status = "invite";
    public DateTime InvitedAt = DateTime.UtcNow;
    public DateTime? ActivatedAt;
    public DateTime? InvitationExpiresAt;
    public string? Language;
    public DateTime? LastLoginAt;
    public DateTime UpdatedAt = DateTime.UtcNow;

    /// <summary>Une invitation non acceptée à temps est expirée.</summary>
    public string EffectiveStatus => Status == "invite" && InvitationExpiresAt < DateTime.UtcNow ? "expire" : Status;
}

public sealed class Device
{
    public string Id = Store.NewId();
    public string Secret = Store.NewSecret();
    public string TenantId = "";
    public string Code = "";
    public string Name = "";
    public string Role = "secondaire";
    public string InstallationId = "";
    public string SoftwareVersion = "";
    public DateTime RegisteredAt = DateTime.UtcNow;
    public DateTime? LastSyncAt;
    public DateTime? RevokedAt;
    public string? LastStockPushId;
    public bool Revoked => RevokedAt != null;
}

/// <summary>Un enregistrement synchronisé (produit, client, vente…), tel que le pull le rend.</summary>
public sealed class Rec
{
    public string Id = Store.NewId();
    public JsonObject Data = new();
    public string Source = "";
    public long Ts;
    public long Order;
    public string? Device;
}

public sealed class Ev
{
    public long Id;
    public string DeviceId = "";
    public long DeviceSeq;
    public string EventId = "";
    public string Type = "";
    public string OccurredAt = "";
    public string Payload = "";
    public DateTime ReceivedAt;
}

public sealed class Snap
{
    public string Kind = "";
    public string Body = "";
    public long Version;
    public int SchemaVersion;
    public DateTime GeneratedAt;
    public DateTime StoredAt;
}

public sealed class Backup
{
    public string Id = Store.NewId();
    public string DeviceId = "";
    public long SizeBytes;
    public string Sha256 = "";
    public DateTime CreatedAt;
    public string? AppVersion;
    public int DbSchemaVersion;
    public int FormatVersion;
    public long LastDeviceSeq;
    public string? Reason;
    public int ChunkSize;
    public int TotalChunks;
    public DateTime ExpiresAt;
    public DateTime AnnouncedAt = DateTime.UtcNow;
    public byte[]?[] Chunks = [];
    public byte[]? Blob;
    public string Status => Blob != null ? "complete" : "pending";
}

public sealed class Tenant
{
    public string Id = Store.NewId();
    public string Name = "";
    public string Status = "active";
    public string Currency = "FCFA";
    public JsonObject Company = new();
    public JsonObject? Commissioning;
    public string InviteCode = Store.NewCode(8);
    public readonly Dictionary<string, Dictionary<string, Rec>> Records = new();
    public readonly Dictionary<string, Snap> Snapshots = new();
    public readonly Dictionary<string, Backup> Backups = new();
    public readonly List<Ev> Events = new();
    public readonly Dictionary<string, byte[]> Media = new();
    public int DeviceCount;
}

public sealed class OwnerSession
{
    public string Id = Store.NewId();
    public User User = null!;
    public string DeviceName = "";
    public bool RememberDevice;
    public string ClientIp = "";
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime LastSeenAt = DateTime.UtcNow;
    public string AccessToken = Store.NewSecret();
    public DateTime AccessExpires;
    public string RefreshToken = Store.NewSecret();
    public DateTime RefreshExpires;
    public bool Closed;
}

public sealed class Challenge
{
    public string Id = Store.NewId();
    public string Kind = "";
    public string Code = Store.NewDigits();
    public DateTime Expires = DateTime.UtcNow.AddMinutes(10);
    public string Email = "";
    public JsonObject? Request;
    public int Attempts;
}

/// <summary>Le magasin en mémoire : tout accès passe par <see cref="Gate"/>.</summary>
public sealed class Store(Action<string> log, string? mailLog)
{
    public readonly object Gate = new();
    public readonly Dictionary<string, Tenant> Tenants = new();
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Member> Members = new();
    public readonly Dictionary<string, Device> Devices = new();
    public readonly Dictionary<string, (string DeviceId, DateTime Expires)> DeviceTokens = new();
    public readonly Dictionary<string, Challenge> Challenges = new();
    public readonly List<OwnerSession> Sessions = new();
    public readonly Dictionary<string, (string TenantId, DateTime Expires)> TakeoverCodes = new();
    private long _eventId, _order;

    public static string NewId() => Guid.NewGuid().ToString("D");
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string NewDigits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    public static string NewCode(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]));
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));
    public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    public static string? Iso(DateTime? d) => d is { } v ? Iso(v) : null;
    public static long Unix(DateTime d) => new DateTimeOffset(d.ToUniversalTime()).ToUnixTimeSeconds();
    public static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('*', at - 1) + email[at..];
    }

    /// <summary>Ce que le vrai service enverrait par e-mail : écrit dans le journal du serveur.</summary>
    public void Mail(string to, string subject, string text)
    {
        var line = $"MAIL to={to} subject=\"{subject}\" {text}";
        log(line);
        if (mailLog != null)
            lock (Gate) File.AppendAllText(mailLog, DateTime.UtcNow.ToString("O") + " " + line + Environment.NewLine);
    }

    // ── Comptes, boutiques, postes ─────────────────────────────────────

    public User CheckPassword(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || !Users.TryGetValue(email.Trim(), out var user))
            throw new ApiError(404, "COMPTE_INEXISTANT", "Compte inexistant.");
        if (user.Password == null || user.Password != password)
            throw new ApiError(401, "MOT_DE_PASSE_INCORRECT", "Mot de passe incorrect.");
        return user;
    }

    /// <summary>Première connexion réussie d'un invité : l'accès devient actif.</summary>
    public void Activate(Member m)
    {
        if (m.EffectiveStatus == "invite") { m.Status = "actif"; m.ActivatedAt = DateTime.UtcNow; }
        m.LastLoginAt = DateTime.UtcNow;
        m.UpdatedAt = DateTime.UtcNow;
    }

    public IEnumerable<Member> MembershipsOf(User u) => Members.Where(m => m.User == u);

    public Member ActiveMembership(User u)
    {
        var all = MembershipsOf(u).ToList();
        var m = all.Where(x => x.EffectiveStatus is "actif" or "invite").OrderByDescending(x => x.IsOwner).FirstOrDefault();
        if (m != null) return m;
        if (all.Any(x => x.EffectiveStatus == "suspendu")) throw new ApiError(403, "COMPTE_SUSPENDU", "Accès suspendu.");
        if (all.Count > 0) throw new ApiError(403, "ACCES_REVOQUE", "Accès révoqué.");
        throw new ApiError(404, "COMPTE_INEXISTANT", "Compte inexistant.");
    }

    /// <summary>Crée la boutique, son propriétaire et le poste principal (inscription).</summary>
    public (Tenant, Device) CreateTenant(JsonObject req, string? password)
    {
        var email = Json.S(req, "email")?.Trim() ?? throw new ApiError(400, "REQUETE_INVALIDE", "E-mail manquant.");
        if (Users.ContainsKey(email)) throw new ApiError(409, "COMPTE_EXISTANT", "Un compte existe déjà pour cet e-mail.");
        var tenant = new Tenant
        {
            Name = Json.S(req, "companyName") ?? "Boutique",
            Currency = Json.S(req, "currency") ?? "FCFA",
        };
        foreach (var (k, src) in new[] { ("legalForm", "legalForm"), ("country", "country"), ("city", "city"), ("managerName", "managerName"),
                     ("phoneNumber", "phoneNumber"), ("email", "email"), ("address", "address"), ("rccmNumber", "rccmNumber"), ("taxIdNumber", "taxIdNumber") })
            tenant.Company[k] = Json.S(req, src);
        Tenants[tenant.Id] = tenant;
        var user = new User { Email = email, Name = Json.S(req, "managerName") ?? email, Password = password };
        Users[email] = user;
        Members.Add(new Member { TenantId = tenant.Id, User = user, Role = "Administrateur", IsOwner = true, Status = "actif", ActivatedAt = DateTime.UtcNow });
        var device = NewDevice(tenant, req, "principal");
        log($"boutique créée « {tenant.Name} » ({tenant.Id}) pour {email}; code d'invitation de poste : {tenant.InviteCode}");
        return (tenant, device);
    }

    /// <summary>Nouveau poste ; le même poste (installation) appairé de nouveau garde son identité avec un nouveau secret.</summary>
    public Device NewDevice(Tenant tenant, JsonObject req, string role)
    {
        var installationId = Json.S(req, "installationId") ?? "";
        var same = Devices.Values.FirstOrDefault(d => d.TenantId == tenant.Id && !d.Revoked
            && installationId.Length > 0 && d.InstallationId == installationId);
        if (same != null)
        {
            same.Secret = NewSecret();
            same.Name = Json.S(req, "deviceName") ?? same.Name;
            same.SoftwareVersion = Json.S(req, "softwareVersion") ?? same.SoftwareVersion;
            foreach (var t in DeviceTokens.Where(t => t.Value.DeviceId == same.Id).Select(t => t.Key).ToList()) DeviceTokens.Remove(t);
            return same;
        }
        if (role == "principal")
            foreach (var old in Devices.Values.Where(d => d.TenantId == tenant.Id && d.Role == "principal" && !d.Revoked))
                old.RevokedAt = DateTime.UtcNow;
        var device = new Device
        {
            TenantId = tenant.Id,
            Code = "P" + (++tenant.DeviceCount).ToString("D2"),
            Name = Json.S(req, "deviceName") ?? "Poste",
            Role = role,
            InstallationId = installationId,
            SoftwareVersion = Json.S(req, "softwareVersion") ?? "",
        };
        Devices[device.Id] = device;
        log($"poste appairé {device.Code} « {device.Name} » ({device.Role}) sur « {tenant.Name} »");
        return device;
    }

    public string RoleForNewDevice(Tenant t)
        => Devices.Values.Any(d => d.TenantId == t.Id && d.Role == "principal" && !d.Revoked) ? "secondaire" : "principal";

    public (string Token, int Ttl) IssueDeviceToken(string? deviceId, string? secret)
    {
        if (deviceId == null || !Devices.TryGetValue(deviceId, out var d) || d.Secret != secret)
            throw new ApiError(401, "POSTE_INCONNU", "Poste inconnu.");
        if (d.Revoked) throw new ApiError(401, "POSTE_REVOQUE", "Poste révoqué.");
        if (Tenants[d.TenantId].Status != "active") throw new ApiError(403, "BOUTIQUE_NON_ACTIVE", "Boutique non active.");
        var token = NewSecret();
        DeviceTokens[token] = (d.Id, DateTime.UtcNow.AddHours(1));
        return (token, 3600);
    }

    public Device? DeviceFor(string? token)
    {
        if (token == null || !DeviceTokens.TryGetValue(token, out var t)) return null;
        if (t.Expires < DateTime.UtcNow) throw new ApiError(401, "JETON_INVALIDE", "Jeton expiré.");
        var d = Devices[t.DeviceId];
        if (d.Revoked) throw new ApiError(401, "POSTE_REVOQUE", "Poste révoqué.");
        return d;
    }

    public OwnerSession? SessionFor(string? token)
    {
        var s = token == null ? null : Sessions.FirstOrDefault(x => x.AccessToken == token);
        if (s == null) return null;
        if (s.Closed) throw new ApiError(401, "SESSION_FERMEE", "Session fermée.");
        if (s.AccessExpires < DateTime.UtcNow) throw new ApiError(401, "JETON_INVALIDE", "Jeton expiré.");
        s.LastSeenAt = DateTime.UtcNow;
        return s;
    }

    public OwnerSession OpenSession(User user, string? deviceName, bool remember, string ip)
    {
        var s = new OwnerSession { User = user, DeviceName = deviceName ?? "", RememberDevice = remember, ClientIp = ip };
        Renew(s);
        Sessions.Add(s);
        return s;
    }

    public void Renew(OwnerSession s)
    {
        s.AccessToken = NewSecret();
        s.AccessExpires = DateTime.UtcNow.AddMinutes(15);
        s.RefreshToken = NewSecret();
        s.RefreshExpires = DateTime.UtcNow.AddDays(s.RememberDevice ? 30 : 1);
    }

    // ── Événements ─────────────────────────────────────────────────────

    /// <summary>Range le lot ; chaque événement est répondu par sa position (device_seq).</summary>
    public JsonObject PostEvents(Device device, JsonArray events)
    {
        var tenant = Tenants[device.TenantId];
        var results = new JsonArray();
        foreach (var node in events)
        {
            var e = node as JsonObject ?? throw new ApiError(400, "REQUETE_INVALIDE", "Événement illisible.");
            var eventId = Json.S(e, "eventId") ?? "";
            var seq = Json.L(e, "deviceSeq") ?? 0;
            var payload = Json.S(e, "payload") ?? "";
            string status; string? code = null;
            var sameId = tenant.Events.FirstOrDefault(x => x.EventId == eventId);
            var sameSeq = tenant.Events.FirstOrDefault(x => x.DeviceId == device.Id && x.DeviceSeq == seq);
            if (eventId.Length == 0 || seq < 1 || string.IsNullOrEmpty(Json.S(e, "type")))
                (status, code) = ("rejected", "REQUETE_INVALIDE");
            else if (sameId != null && sameId.DeviceId == device.Id && sameId.DeviceSeq == seq)
                status = "duplicate";
            else if (sameId != null)
                (status, code) = ("rejected", "EVENEMENT_CONFLIT");
            else if (sameSeq != null)
                (status, code) = ("rejected", "SEQUENCE_CONFLIT");
            else
            {
                var ev = new Ev
                {
                    Id = ++_eventId, DeviceId = device.Id, DeviceSeq = seq, EventId = eventId,
                    Type = Json.S(e, "type")!, OccurredAt = Json.S(e, "occurredAt") ?? Iso(DateTime.UtcNow),
                    Payload = payload, ReceivedAt = DateTime.UtcNow,
                };
                tenant.Events.Add(ev);
                if (!string.Equals(Sha256Hex(payload), Json.S(e, "payloadHash"), StringComparison.OrdinalIgnoreCase))
                    (status, code) = ("quarantined", "EMPREINTE_INVALIDE");
                else
                {
                    status = "stored";
                    Project(tenant, device, ev);
                }
            }
            results.Add(new JsonObject { ["eventId"] = eventId, ["deviceSeq"] = seq, ["status"] = status, ["code"] = code });
        }
        device.LastSyncAt = DateTime.UtcNow;
        var state = SeqState(tenant, device);
        state["results"] = results;
        state["serverTimeUtc"] = Iso(DateTime.UtcNow);
        return state;
    }

    /// <summary>ackedUpTo : plus haute séquence reçue sans trou depuis 1 ; missing : les trous.</summary>
    public JsonObject SeqState(Tenant tenant, Device device)
    {
        var seqs = tenant.Events.Where(e => e.DeviceId == device.Id).Select(e => e.DeviceSeq).ToHashSet();
        long highest = seqs.Count == 0 ? 0 : seqs.Max(), acked = 0;
        while (seqs.Contains(acked + 1)) acked++;
        var missing = new JsonArray();
        for (long s = acked + 1; s <= highest && missing.Count < 50; s++)
        {
            if (seqs.Contains(s)) continue;
            var from = s;
            while (s + 1 <= highest && !seqs.Contains(s + 1)) s++;
            missing.Add(new JsonObject { ["from"] = from, ["to"] = s });
        }
        return new JsonObject { ["ackedUpTo"] = acked, ["highestSeq"] = highest, ["missing"] = missing };
    }

    /// <summary>Une vente reçue en événement devient une vente que les autres postes tirent.</summary>
    private void Project(Tenant tenant, Device device, Ev ev)
    {
        if (ev.Type != "sale.completed") return;
        JsonObject p;
        try { p = JsonNode.Parse(ev.Payload) as JsonObject ?? new JsonObject(); } catch { return; }
        var totals = p["totals"] as JsonObject;
        var origin = p["origin"] as JsonObject;
        var items = new JsonArray();
        foreach (var l in (p["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var product = l["product"] as JsonObject;
            var reference = Json.S(product, "reference");
            var cloudProduct = reference is { Length: > 0 } && tenant.Records.TryGetValue("products", out var ps)
                ? ps.Values.FirstOrDefault(r => string.Equals(Json.S(r.Data, "reference"), reference, StringComparison.OrdinalIgnoreCase)) : null;
            items.Add(new JsonObject
            {
                ["productId"] = cloudProduct?.Id,
                ["productReference"] = reference,
                ["productName"] = Json.S(product, "name"),
                ["quantity"] = Json.D(l, "quantity"),
                ["unitPrice"] = Json.D(l, "unitPriceHT"),
                ["costPrice"] = Json.D(l, "unitCostHT"),
                ["tvaRate"] = Json.D(l, "taxRate"),
                ["discount"] = Json.D(l, "discount"),
                ["netHt"] = Json.D(l, "totalHT"),
                ["netTva"] = Json.D(l, "totalTax"),
                ["total"] = Json.D(l, "totalTTC"),
            });
        }
        var payments = (p["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        var sale = new JsonObject
        {
            ["saleUid"] = Json.S(p, "saleUid"),
            ["saleNumber"] = Json.S(p, "number"),
            ["saleDateUtc"] = Json.S(p, "occurredAt") ?? ev.OccurredAt,
            ["subtotal"] = Json.D(totals, "ht"),
            ["discountAmount"] = Json.D(totals, "discount"),
            ["taxAmount"] = Json.D(totals, "tax"),
            ["totalAmount"] = Json.D(totals, "ttc"),
            ["paidAmount"] = Json.D(p, "paidAmount"),
            ["status"] = Json.S(p, "status"),
            ["paymentMethod"] = payments.Select(x => Json.S(x, "mode")).FirstOrDefault(),
            ["cashierName"] = Json.S(p["salesperson"] as JsonObject, "name"),
            ["customerName"] = Json.S(p["customer"] as JsonObject, "name"),
            ["originDeviceCode"] = Json.S(origin, "deviceCode") ?? device.Code,
            ["originDeviceName"] = Json.S(origin, "deviceName") ?? device.Name,
            ["createdByUserName"] = Json.S(origin, "userName"),
            ["createdAtUtc"] = Json.S(origin, "createdAt"),
            ["items"] = items,
        };
        var key = Json.S(sale, "saleUid") ?? Json.S(sale, "saleNumber");
        if (key != null) Upsert(tenant, "sales", key, sale, device);
    }

    // ── Enregistrements tirés par les autres postes ─────────────────────

    /// <summary>Range un enregistrement ; rien ne change (ni horodatage) si le contenu est identique.</summary>
    public bool Upsert(Tenant tenant, string kind, string key, JsonObject data, Device? device)
    {
        if (!tenant.Records.TryGetValue(kind, out var recs)) tenant.Records[kind] = recs = new(StringComparer.OrdinalIgnoreCase);
        var source = data.ToJsonString();
        if (recs.TryGetValue(key, out var rec) && rec.Source == source) return false;
        rec ??= recs[key] = new Rec();
        var now = DateTime.UtcNow;
        data["id"] = rec.Id;
        data["updatedAtUtc"] = Iso(now);
        rec.Data = data;
        rec.Source = source;
        rec.Ts = Unix(now);
        rec.Order = ++_order;
        rec.Device = device?.Id;
        return true;
    }

    public static readonly string[] PullKinds = ["products", "customers", "suppliers", "sales", "salesDocuments", "moduleRecords"];
}

/// <summary>Lecture tolérante des champs JSON.</summary>
public static class Json
{
    public static string? S(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s) ? s : null;
    public static decimal? D(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : null;
    public static long? L(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<long>(out var d) ? d : null;
    public static bool? B(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<bool>(out var d) ? d : null;
    public static DateTime? T(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) && DateTime.TryParse(s, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
