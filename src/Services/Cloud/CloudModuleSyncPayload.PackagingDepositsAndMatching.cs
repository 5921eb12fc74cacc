/*
 * Merges pulled cloud records for packaging deposits and customer reminders into the local
 * database, and appends local reminders and sales objectives to an outgoing record list. The apply
 * methods load the existing rows first and build a case-insensitive set of identity keys or uids.
 * Each incoming record is checked against that set and added to it once inserted, and a single
 * SaveChangesAsync runs at the end only when something was added. Shared helpers build the
 * deduplication keys, match customers and products, and turn a string settings map into a POS
 * settings payload with defaults and lower bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Returns how many deposits were added; records that fail to deserialize, lack an item label
    /// or match an existing key are skipped and not counted.
    /// </summary>
    private static async Task<int> ApplyPackagingDepositsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        var custById = customers.ToDictionary(c => c.Id, c => c);

        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.Numero != null && s.Numero != "")
            .ToListAsync(ct);
        // Sales whose trimmed numeros differ only by case collapse to one entry that points at the
        // first sale's Id, so "V-001" and "v-001 " resolve to the same sale.
        var salesByNum = sales.GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Turns a stored deposit's SaleId back into its trimmed numero, so keys rebuilt from
        // stored rows use the same sale part as keys built from payloads.
        var saleNumById = sales.ToDictionary(s => s.Id, s => s.Numero.Trim());

        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);

        var existing = await db.PackagingDeposits.AsNoTracking().ToListAsync(ct);
        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in existing)
        {
            string custKey;
            // A linked customer gives the name|phone key; otherwise the stored name is lowercased,
            // with "comptant" standing in when it is null.
            if (x.CustomerId != null && custById.TryGetValue(x.CustomerId.Value, out var cust))
                custKey = BuildCustomerSyncKey(cust.Nom, cust.Telephone);
            else
                custKey = (x.CustomerName ?? "comptant").Trim().ToLowerInvariant();
            // The numero is only included when the linked sale still exists and has a non-empty
            // numero.
            string? saleNum = x.SaleId != null && saleNumById.TryGetValue(x.SaleId.Value, out var sn) ? sn : null;
            // Stored CreatedAt is converted with ToUtc so it lines up with the payload's UTC time,
            // which the key compares only to the second.
            existingKeys.Add(BuildPackagingDepositKey(ToUtc(x.CreatedAt), x.Type, custKey, x.ItemLabel, x.Quantity, x.UnitDeposit, saleNum));
        }

        int applied = 0;
        foreach (var rec in records)
        {
            var payload = Deserialize<PackagingDepositPayload>(rec.PayloadJson);
            if (payload == null || string.IsNullOrWhiteSpace(payload.ItemLabel)) continue;

            var cust = ResolveCustomerByNameAndPhone(customers, payload.CustomerName, payload.CustomerPhone);
            // Walk-in customers and unmatched names are keyed by lowercased name alone, so a
            // payload "Awa" with no match gives the key "awa".
            string custKey = cust is { IsClientComptant: false }
                ? BuildCustomerSyncKey(cust.Nom, cust.Telephone)
                : (cust?.Nom ?? payload.CustomerName ?? "Client comptant").Trim().ToLowerInvariant();
            int? saleId = null;
            // A sale numero that does not exist locally leaves the deposit unlinked rather than
            // failing, and is left out of its key, as in the key rebuilt from the stored row.
            if (!string.IsNullOrWhiteSpace(payload.SaleNumero) && salesByNum.TryGetValue(payload.SaleNumero.Trim(), out var sid))
                saleId = sid;
            // The sale numero enters the key only when it resolved locally; otherwise the sale
            // part is empty.
            string key = BuildPackagingDepositKey(payload.CreatedAtUtc, payload.Type, custKey,
                payload.ItemLabel, payload.Quantity, payload.UnitDeposit, saleId is null ? null : payload.SaleNumero);
            if (existingKeys.Contains(key)) continue;

            db.PackagingDeposits.Add(new PackagingDeposit
            {
                CustomerId = cust is { IsClientComptant: false } ? cust.Id : null,
                CustomerName = cust?.Nom ?? payload.CustomerName ?? "Client comptant",
                SaleId = saleId,
                CashSessionId = ResolveSessionId(sessions, payload.CashSessionNumero),
                ItemLabel = payload.ItemLabel.Trim(),
                Quantity = payload.Quantity,
                UnitDeposit = payload.UnitDeposit,
                TotalAmount = payload.TotalAmount,
                Type = payload.Type,
                CreatedAt = payload.CreatedAtUtc.ToLocalTime()
            });
            // Adding the key here makes a record repeated within the same batch get skipped.
            existingKeys.Add(key);
            applied++;
        }
        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Missing or null entries fall back to defaults, numbers are parsed with the invariant
    /// culture, and amounts are clamped so none goes negative.
    /// </summary>
    private static PosSettingPayload ReadPosSettingsPayload(Dictionary<string, string?> dict)
    {
        string Str(string k, string def) => dict.TryGetValue(k, out var v) && v != null ? v : def;
        // Any non-null value other than "True" (any case) gives false, not the default, so "yes"
        // reads as false.
        bool Bool(string k, bool def) => dict.TryGetValue(k, out var v) && v != null
            ? string.Equals(v, "True", StringComparison.OrdinalIgnoreCase)
            : def;
        // NumberStyles.Any accepts thousands separators, so "1,000" reads as 1000; unparsable text
        // gives the default.
        decimal Dec(string k, decimal def) =>
            dict.TryGetValue(k, out var v) && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : def;
        int Int(string k, int def) =>
            dict.TryGetValue(k, out var v) && int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : def;

        var mod = TryParseUtcSetting(dict, "PosSettingsLastModifiedUtc");

        return new PosSettingPayload(
            Bool("PosRequireSupervisorOnCartClear", false),
            Math.Max(0m, Dec("PosSupervisorRemovalThreshold", 0m)),
            Math.Max(0m, Dec("CashDrawerLimitThreshold", 0m)),
            string.IsNullOrWhiteSpace(Str("SafeTreasuryAccountNumber", "572"))
                ? "572"
                : Str("SafeTreasuryAccountNumber", "572").Trim(),
            Services.Pos.CashRoundingHelper.NormalizeStep(Int("PosCashRoundingStep", 0)),
            Services.Pos.CashRoundingHelper.NormalizeMode(Str("PosCashRoundingMode", "Nearest")),
            Bool("LoyaltyEnabled", false),
            Math.Max(1m, Dec("LoyaltyAmountPerPoint", 1000m)),
            Math.Max(0m, Dec("LoyaltyPointValueFcfa", 25m)),
            Math.Max(0m, Dec("LoyaltyMinRedeemPoints", 10m)),
            string.IsNullOrWhiteSpace(Str("DefaultPhoneCountryCode", "225"))
                ? "225"
                : Str("DefaultPhoneCountryCode", "225").Trim(),
            Str("ForeignCurrencyRatesJson", string.Empty),
            mod);
    }

    /// <summary>
    /// Returns null for a missing, blank or unparsable value; RoundtripKind keeps a trailing Z or
    /// offset so ToUtc gets the right kind.
    /// </summary>
    private static DateTime? TryParseUtcSetting(Dictionary<string, string?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return null;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return null;
        return ToUtc(dt);
    }

    /// <summary>
    /// Tries reference, then barcode, then name, each trimmed and case-insensitive; a given field
    /// with no match falls through to the next, and the first product in list order wins.
    /// </summary>
    private static Product? MatchExistingProduct(List<Product> products, string? reference, string? barcode, string? name)
    {
        if (!string.IsNullOrWhiteSpace(reference))
        {
            var match = products.FirstOrDefault(p =>
                string.Equals(p.Reference?.Trim(), reference.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        if (!string.IsNullOrWhiteSpace(barcode))
        {
            var match = products.FirstOrDefault(p =>
                string.Equals(p.CodeBarre?.Trim(), barcode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            var match = products.FirstOrDefault(p =>
                string.Equals(p.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>Résolution client via nom + téléphone (clé payload)</summary>
    private static Customer? ResolveCustomerByNameAndPhone(List<Customer> customers, string? name, string? phone)
    {
        // First pass: exact trimmed, lowercased name|phone key, only when both are given.
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(phone))
        {
            string key = BuildCustomerSyncKey(name, phone);
            var byKey = customers.FirstOrDefault(c =>
                string.Equals(BuildCustomerSyncKey(c.Nom, c.Telephone), key, StringComparison.OrdinalIgnoreCase));
            if (byKey != null) return byKey;
        }

        if (!string.IsNullOrWhiteSpace(phone))
        {
            string digits = Services.Pos.LoyaltyService.NormalizePhoneDigits(phone);
            // Fewer than six digits skip phone matching entirely; six or seven digits can only
            // match exactly.
            if (digits.Length >= 6)
            {
                // With digits "2250712345678" the suffix is "12345678", which matches a stored
                // "0712345678" because both have eight or more digits.
                string suffix = digits.Length > 8 ? digits[^8..] : digits;
                var byPhone = customers.FirstOrDefault(c =>
                {
                    string cd = Services.Pos.LoyaltyService.NormalizePhoneDigits(c.Telephone);
                    // A stored and a given phone must have at least eight digits for the suffix
                    // match, to avoid short numbers matching by chance.
                    return cd == digits || (digits.Length >= 8 && cd.Length >= 8 && cd.EndsWith(suffix, StringComparison.Ordinal));
                });
                if (byPhone != null) return byPhone;
            }
        }

        // Neither name+phone nor phone found a customer, so resolution falls back to the name
        // alone.
        return ResolveCustomerByName(customers, name);
    }

    /// <summary>
    /// Trimmed, lowercased name and phone joined by "|", so "Awa " and " 0701" give "awa|0701".
    /// </summary>
    private static string BuildCustomerSyncKey(string? name, string? phone) =>
        $"{(name ?? string.Empty).Trim().ToLowerInvariant()}|{(phone ?? string.Empty).Trim().ToLowerInvariant()}";

    /// <summary>
    /// Times are cut to whole seconds and amounts written with up to two decimals, so 1500.50
    /// becomes "1500.5".
    /// </summary>
    private static string BuildPosRiskEventKey(DateTime dateUtc, string eventType, string? userName, string? sessionNum, decimal amount) =>
        $"{dateUtc:yyyyMMddHHmmss}|{eventType.Trim()}|{(userName ?? string.Empty).Trim()}|{(sessionNum ?? string.Empty).Trim()}|{amount.ToString("0.##", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A null target is written as "all" after lowercasing.
    /// </summary>
    private static string BuildPosPromotionKey(string name, string type, string target, DateTime createdUtc) =>
        $"{name.Trim().ToLowerInvariant()}|{type.Trim()}|{(target ?? "ALL").Trim().ToLowerInvariant()}|{createdUtc:yyyyMMddHHmmss}";

    private static string BuildLoyaltyTxKey(DateTime dateUtc, string customerKey, string type, decimal delta, string? saleNumero) =>
        $"{dateUtc:yyyyMMddHHmmss}|{customerKey}|{type.Trim()}|{delta.ToString("0.##", CultureInfo.InvariantCulture)}|{(saleNumero ?? string.Empty).Trim()}";

    /// <summary>
    /// Example: a Consigne of 3 "Casier " at 500 on sale V-1 gives
    /// "…|Consigne|awa|casier|3|500|V-1", with the date in front.
    /// </summary>
    private static string BuildPackagingDepositKey(DateTime dateUtc, string type, string customerKey, string itemLabel,
        int qty, decimal unitDeposit, string? saleNumero) =>
        $"{dateUtc:yyyyMMddHHmmss}|{type.Trim()}|{customerKey}|{itemLabel.Trim().ToLowerInvariant()}|{qty}|{unitDeposit.ToString("0.##", CultureInfo.InvariantCulture)}|{(saleNumero ?? string.Empty).Trim()}";

    /// <summary>
    /// Reminders are pushed in Id order, each under its ReminderUid as the record id.
    /// </summary>
    private static async Task AppendReminderRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        var reminders = await db.CustomerReminders.AsNoTracking()
            .Include(r => r.Customer)
            .OrderBy(r => r.Id)
            .ToListAsync(ct);

        foreach (var r in reminders)
        {
            // Reminders with no loaded customer or no uid are left out of the push.
            if (r.Customer == null || string.IsNullOrWhiteSpace(r.ReminderUid)) continue;
            var payload = new CustomerReminderPayload(
                r.ReminderUid,
                r.Customer.CustomerUid,
                r.Customer.Nom,
                r.Customer.Telephone,
                ToUtc(r.Date),
                r.Canal,
                r.Factures,
                r.Montant,
                r.Message,
                r.UserName);
            records.Add(Make("CustomerReminder", r.ReminderUid, payload, false));
        }
    }

    /// <summary>
    /// Returns how many reminders were inserted; reminders whose uid is already known, or whose
    /// customer cannot be resolved, are skipped and not counted.
    /// </summary>
    private static async Task<int> ApplyCustomerRemindersAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var knownUids = await db.CustomerReminders.AsNoTracking()
            .Select(r => r.ReminderUid)
            .ToListAsync(ct);
        var known = new HashSet<string>(knownUids, StringComparer.OrdinalIgnoreCase);
        var customersForRem = await db.Customers.AsNoTracking().ToListAsync(ct);
        // Customers sharing a uid that differs only by case collapse to the first one.
        var byUidLoc = customersForRem.Where(c => !string.IsNullOrWhiteSpace(c.CustomerUid))
            .GroupBy(c => c.CustomerUid!, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int applied = 0;
        foreach (var rec in records)
        {
            var dto = Deserialize<CustomerReminderPayload>(rec.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.ReminderUid)) continue;
            if (known.Contains(dto.ReminderUid)) continue;
            // A null CustomerUid becomes an empty key, which never matches because blank uids were
            // excluded above.
            byUidLoc.TryGetValue(dto.CustomerUid ?? "", out var cust);
            // Fallback match needs the trimmed name and the trimmed phone both equal ignoring
            // case, with a missing phone counting as empty.
            cust ??= customersForRem.FirstOrDefault(c =>
                string.Equals(c.Nom?.Trim(), dto.CustomerName?.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Telephone?.Trim() ?? string.Empty, dto.CustomerPhone?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (cust == null) continue;

            db.CustomerReminders.Add(new CustomerReminder
            {
                ReminderUid = dto.ReminderUid,
                CustomerId = cust.Id,
                Date = dto.DateUtc.ToLocalTime(),
                Canal = dto.Canal,
                Factures = dto.Factures ?? string.Empty,
                Montant = dto.Montant,
                Message = dto.Message ?? string.Empty,
                UserName = dto.UserName
            });
            // Marks the uid so a duplicate later in the same batch is skipped.
            known.Add(dto.ReminderUid);
            applied++;
        }
        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Sales objectives are pushed in Id order under their ObjectiveUid, and rows without a uid are
    /// skipped.
    /// </summary>
    private static async Task AppendSalesObjectiveRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        var items = await db.SalesObjectives.AsNoTracking().OrderBy(o => o.Id).ToListAsync(ct);
        foreach (var o in items)
        {
            if (string.IsNullOrWhiteSpace(o.ObjectiveUid)) continue;
            var payload = new SalesObjectivePayload(
                o.ObjectiveUid, o.SellerKey, o.SellerName, o.Annee, o.Mois,
                o.ObjectifCA, o.TauxCommission, ToUtc(o.DerniereModification), o.ModifiePar);
            records.Add(Make("SalesObjective", o.ObjectiveUid, payload, false));
        }
    }
}
