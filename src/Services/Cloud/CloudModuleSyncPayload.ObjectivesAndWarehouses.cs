/*
 * Builds cloud push records for secondary warehouses and stock transfers, and applies pulled sales
 * objectives, warehouses and transfers to the local database. Objectives and warehouses follow
 * last-writer-wins: the incoming UTC time is converted to local time and compared with
 * DerniereModification. Warehouses are saved before transfers are applied, so transfers can
 * resolve both warehouse uids to database Ids. Transfers are append-only, deduplicated by uid, and
 * move matching in-stock serial numbers to the destination. A separate helper maps a media
 * reference to a local image file named by its hash.
 */
using System.Text.Json;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Construit les enregistrements à pousser pour les modules synchronisés et applique ceux
/// reçus. Chaque enregistrement est un DTO JSON.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Web defaults with case-insensitive property matching, so payload keys bind whatever their
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Static and shared by all callers in the process; keys match regardless of case.
    /// </summary>
    internal static readonly Dictionary<string, DateTime> ClearedInstallmentPlans =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] PosSettingKeys =
    [
        "PosRequireSupervisorOnCartClear",
        "PosSupervisorRemovalThreshold",
        "CashDrawerLimitThreshold",
        "SafeTreasuryAccountNumber",
        "PosCashRoundingStep",
        "PosCashRoundingMode",
        "LoyaltyEnabled",
        "LoyaltyAmountPerPoint",
        "LoyaltyPointValueFcfa",
        "LoyaltyMinRedeemPoints",
        "DefaultPhoneCountryCode",
        "ForeignCurrencyRatesJson",
        "PosSettingsLastModifiedUtc",
    ];

    private sealed record AccountPayload(
        string Numero, string Libelle, int Classe, string SensNormal, string Type,
        string? NumeroCompteExterne, bool Actif, bool EstSysteme);

    // ── Objectifs de vente ─────────────────────────────────────────────────────

    /// <summary>Applique les objectifs de vente reçus : un objectif par
    /// ObjectiveUid, plus récent qui gagne (LWW sur ModifiedUtc).</summary>
    private static async Task<int> ApplySalesObjectivesAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Loads every objective into memory, keyed by uid regardless of case; two stored uids that
        // differ only by case make ToDictionary throw.
        var existing = (await db.SalesObjectives.ToListAsync(ct))
            .ToDictionary(o => o.ObjectiveUid, StringComparer.OrdinalIgnoreCase);
        var applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<SalesObjectivePayload>(r.PayloadJson);
            // Invalid records are skipped silently: a missing uid or seller, a month outside 1–12
            // (13 is dropped) or a year below 2000.
            if (dto is null || string.IsNullOrWhiteSpace(dto.ObjectiveUid)
                            || string.IsNullOrWhiteSpace(dto.SellerKey)
                            || dto.Mois is < 1 or > 12 || dto.Annee < 2000) continue;
            var modified = dto.ModifiedUtc.ToLocalTime();
            if (existing.TryGetValue(dto.ObjectiveUid, out var local))
            {
                // Equal timestamps keep the local row, so pulling the same record twice changes
                // nothing.
                if (local.DerniereModification >= modified) continue;
            }
            else
            {
                local = new SalesObjective { ObjectiveUid = dto.ObjectiveUid };
                db.SalesObjectives.Add(local);
                // Registering the new row here makes a later record with the same uid in this
                // batch update it instead of adding a duplicate.
                existing[dto.ObjectiveUid] = local;
            }
            // The seller key is normalised, so " Seller01 " is stored as "seller01".
            local.SellerKey = dto.SellerKey.Trim().ToLowerInvariant();
            local.SellerName = dto.SellerName ?? string.Empty;
            local.Annee = dto.Annee;
            local.Mois = dto.Mois;
            // Values are clamped: a target of -500 becomes 0, and a commission of 150 becomes 100.
            local.ObjectifCA = Math.Max(0m, dto.ObjectifCA);
            local.TauxCommission = Math.Clamp(dto.TauxCommission, 0m, 100m);
            local.DerniereModification = modified;
            local.ModifiePar = dto.ModifiePar;
            applied++;
        }
        // The whole batch is saved at once, and only when at least one record was applied.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Dépôts (hors dépôt principal) + transferts inter-entrepôts à pousser.
    /// </summary>
    private static async Task AppendWarehouseRecordsAsync(
        AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        // The principal warehouse is loaded too, because the Id-to-uid map below needs it, but it
        // is never pushed itself.
        var warehouses = await db.Warehouses.AsNoTracking().ToListAsync(ct);
        foreach (var w in warehouses.Where(w => !w.EstPrincipal))
            records.Add(Make("Warehouse", w.WarehouseUid, new WarehousePayload(
                w.WarehouseUid, w.Code, w.Nom, w.Adresse, w.EstPrincipal, w.Actif,
                ToUtc(w.DerniereModification)), isDeleted: false));
        // A transfer whose warehouse Id is not in this map is sent with "principal" in place of a
        // uid.
        var uid = warehouses.ToDictionary(w => w.Id, w => w.WarehouseUid);
        // Every transfer is pushed on each call and is never marked deleted.
        foreach (var t in await db.StockTransfers.AsNoTracking().ToListAsync(ct))
            records.Add(Make("StockTransfer", t.TransferUid, new StockTransferPayload(
                t.TransferUid, t.Numero, ToUtc(t.Date),
                uid.GetValueOrDefault(t.FromWarehouseId, "principal"),
                uid.GetValueOrDefault(t.ToWarehouseId, "principal"), t.UserName, t.Notes,
                t.NbArticles, t.QuantiteTotale, t.NumerosSerie), isDeleted: false));
    }

    /// <summary>Applique les dépôts reçus (plus récent qui gagne, LWW sur ModifiedUtc),
    /// puis les transferts inter-entrepôts non encore connus.</summary>
    private static async Task<int> ApplyWarehouseRecordsAsync(
        AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var applied = 0;
        await WarehouseService.PrincipalAsync(db);
        var warehouses = await db.Warehouses.ToListAsync(ct);
        foreach (var r in records.Where(r => r.ModuleType == "Warehouse"))
        {
            var dto = Deserialize<WarehousePayload>(r.PayloadJson);
            // An incoming principal warehouse is ignored, so the local principal is never
            // overwritten from the cloud.
            if (dto is null || string.IsNullOrWhiteSpace(dto.WarehouseUid) || dto.EstPrincipal)
                continue;
            var modified = dto.ModifiedUtc.ToLocalTime();
            var local = warehouses.FirstOrDefault(w =>
                string.Equals(w.WarehouseUid, dto.WarehouseUid, StringComparison.OrdinalIgnoreCase));
            if (local != null && local.DerniereModification >= modified) continue;
            if (local is null)
            {
                // A new warehouse takes the remote modification time as its creation date.
                local = new Warehouse { WarehouseUid = dto.WarehouseUid, DateCreation = modified };
                db.Warehouses.Add(local);
                warehouses.Add(local);
            }
            local.Code = dto.Code ?? string.Empty;
            // A blank name falls back to "Dépôt"; a null code becomes empty.
            local.Nom = string.IsNullOrWhiteSpace(dto.Nom) ? "Dépôt" : dto.Nom;
            local.Adresse = dto.Adresse;
            local.Actif = dto.Actif;
            local.DerniereModification = modified;
            applied++;
        }
        // Saving here gives new warehouses their Ids before transfers reference them.
        if (applied > 0) await db.SaveChangesAsync(ct);

        // Transferts : append-only (dédup par TransferUid).
        var byUid = warehouses.ToDictionary(w => w.WarehouseUid, StringComparer.OrdinalIgnoreCase);
        var known = (await db.StockTransfers.AsNoTracking().Select(t => t.TransferUid).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var r in records.Where(r => r.ModuleType == "StockTransfer"))
        {
            var dto = Deserialize<StockTransferPayload>(r.PayloadJson);
            if (dto is null || string.IsNullOrWhiteSpace(dto.TransferUid)
                || known.Contains(dto.TransferUid)) continue;
            // A transfer with an unknown source or destination is skipped without being marked
            // known, so a later pull can add it.
            if (!byUid.TryGetValue(dto.FromUid, out var from)
                || !byUid.TryGetValue(dto.ToUid, out var to)) continue;
            db.StockTransfers.Add(new StockTransfer
            {
                TransferUid = dto.TransferUid,
                Numero = dto.Numero,
                Date = dto.DateUtc.ToLocalTime(),
                FromWarehouseId = from.Id,
                ToWarehouseId = to.Id,
                UserName = dto.UserName,
                Notes = dto.Notes,
                NbArticles = dto.NbArticles,
                QuantiteTotale = dto.QuantiteTotale,
                NumerosSerie = dto.NumerosSerie,
            });
            // Rattache les N/S transférés encore En stock à leur dépôt de destination.
            var numeros = (dto.NumerosSerie ?? string.Empty).Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => n.ToLowerInvariant()).ToList();
            // The text is split on newlines, then trimmed and lowercased: "SN1\n sn2 \n" gives
            // ["sn1", "sn2"].
            if (numeros.Count > 0)
            {
                // Both sides are compared in lowercase, and only serials with status "En stock"
                // are moved.
                var sns = await db.SerialNumbers.Where(s =>
                    numeros.Contains(s.Numero.ToLower()) && s.Statut == "En stock").ToListAsync(ct);
                // A principal destination is stored as a null WarehouseId rather than its Id.
                foreach (var s in sns) s.WarehouseId = to.EstPrincipal ? null : to.Id;
            }
            // Marking the uid known skips duplicates later in the same batch.
            known.Add(dto.TransferUid);
            added++;
        }
        if (added > 0) await db.SaveChangesAsync(ct);
        // Returns warehouses applied plus transfers added.
        return applied + added;
    }

    /// <summary>Chemin local d'un média reçu : nommé d'après son SHA-256, avec l'extension
    /// reçue si elle est valide, sinon ".jpg".</summary>
    internal static string MediaLocalPath(MediaRefPayload dto)
    {
        // The extension must be a dot followed by 1–5 letters or digits: ".png" is kept, while
        // "png" or ".tar.gz" becomes ".jpg".
        var extension = dto.Extension is { Length: > 1 and <= 6 } ext
                        && ext.StartsWith('.') && ext.Skip(1).All(char.IsLetterOrDigit)
            ? ext
            : ".jpg";
        // Only a non-empty hexadecimal hash is accepted, which keeps path separators out of the
        // file name; otherwise an ArgumentException is thrown.
        if (string.IsNullOrEmpty(dto.Sha256) || !dto.Sha256.All(char.IsAsciiHexDigit))
            throw new ArgumentException("Empreinte SHA-256 invalide.", nameof(dto));
        // The hash is lowercased but the extension keeps its case: hash "AB12" with ".PNG" gives
        // "m_ab12.PNG".
        return Path.Combine(ProductImageService.ImagesDirectory,
            "m_" + dto.Sha256.ToLowerInvariant() + extension);
    }
}
