/*
 * Helpers that turn accounting records into stable text keys and JSON push payloads, and map
 * incoming references back to local rows. Local ids go out as portable references such as a number
 * or a lower-cased e-mail. The Resolve methods read those references back against in-memory lists.
 * The ResolveOrCreate methods search such a list first. When nothing matches, they add a row to
 * the AppDbContext, save at once so the row gets its Id, and append it to the same list. Later
 * lookups in the same pass therefore find the new row instead of creating it again.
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

/// <summary>
/// Sérialisation / application des enregistrements de modules comptables cloud (JSON par type).
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Wraps any payload as a push DTO, serialized with the shared JsonOpts; a deletion must pass
    /// isDeleted explicitly, since it defaults to false.
    /// </summary>
    private static CloudCatalogModuleRecordPushDto Make<T>(string moduleType, string recordKey, T payload, bool isDeleted = false)
        => new(moduleType, recordKey, JsonSerializer.Serialize(payload, JsonOpts), isDeleted);

    /// <summary>
    /// Any exception from the serializer, such as malformed JSON or a type mismatch, is swallowed
    /// and yields default, so callers must handle a null result.
    /// </summary>
    private static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Both dates become yyyyMMdd joined by a dash; ResolveOrCreateFiscalYearAsync splits on that
    /// dash to rebuild the period.
    /// </summary>
    private static string FiscalYearKey(DateTime start, DateTime end)
        => $"{start:yyyyMMdd}-{end:yyyyMMdd}";

    private static string BuildReceptionKey(string orderNumero, DateTime dateReception, string invoiceNum)
    {
        // The date is converted to UTC first, so the key does not depend on the Kind of the stored
        // value; seconds are the finest unit kept.
        var date = ToUtc(dateReception);
        // The key is order number, timestamp and invoice number joined by '|'; a null invoice
        // number gives an empty last field rather than an exception.
        return $"{orderNumero.Trim()}|{date:yyyyMMddHHmmss}|{(invoiceNum ?? string.Empty).Trim()}";
    }

    private static string BuildReceptionFeeKey(string receptionKey, string nature, string piece, decimal montantTtc)
        => $"{receptionKey}|{nature.Trim()}|{(piece ?? string.Empty).Trim()}|{montantTtc.ToString("0.##", CultureInfo.InvariantCulture)}";

    private static string BuildCustomerPaymentKey(string saleNumero, DateTime dateUtc, string mode, decimal amount, string reference)
        => $"{saleNumero.Trim()}|{dateUtc:yyyyMMddHHmmss}|{(mode ?? string.Empty).Trim()}|{amount.ToString("0.##", CultureInfo.InvariantCulture)}|{(reference ?? string.Empty).Trim()}";

    /// <summary>
    /// The fields are DRAFT, device tag, UTC timestamp, type and label; MatchesDraftRecordKey reads
    /// back the timestamp, type and label, but not the device tag.
    /// </summary>
    private static string BuildMiscDraftKey(DateTime dateCreation, string type, string libelle, string deviceTag)
    {
        var date = ToUtc(dateCreation);
        var safeLibelle = libelle.Trim();
        // The 60-character cut must stay equal to the one in MatchesDraftRecordKey, or long labels
        // would never match their own key.
        if (safeLibelle.Length > 60)
            safeLibelle = safeLibelle[..60];

        return $"DRAFT|{deviceTag}|{date:yyyyMMddHHmmss}|{type.Trim()}|{safeLibelle}";
    }

    /// <summary>
    /// Returns true when either the decoded payload or the key itself describes the same draft; the
    /// payload is tried first, and the key is the fallback when there is no payload or it does not
    /// match.
    /// </summary>
    private static bool MatchesDraftRecordKey(MiscOperation op, string recordKey, MiscOperationPayload? dto)
    {
        if (dto != null)
        {
            // The two-second tolerance absorbs the sub-second part, which the yyyyMMddHHmmss key
            // format drops, when a stored date is compared with a key or payload date.
            var dateMatches = Math.Abs((ToUtc(op.DateCreation) - dto.DateCreationUtc).TotalSeconds) <= 2;
            var typeMatches = string.Equals(op.Type, dto.Type, StringComparison.OrdinalIgnoreCase);
            var libelleMatches = string.Equals(op.Libelle.Trim(), dto.Libelle.Trim(), StringComparison.OrdinalIgnoreCase);
            if (dateMatches && typeMatches && libelleMatches)
                return true;
        }

        // A split limit of 5 keeps any '|' inside the label within the last part.
        var parts = recordKey.Split('|', 5);
        if (parts.Length != 5 || parts[0] != "DRAFT")
            return false;

        // AssumeUniversal combined with AdjustToUniversal yields a Utc-kind value, so it compares
        // directly with ToUtc of the local date.
        if (!DateTime.TryParseExact(
                parts[2],
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var keyDateUtc))
            return false;

        var actualDateUtc = ToUtc(op.DateCreation);
        // The label is trimmed and cut exactly as in BuildMiscDraftKey before it is compared with
        // the key's label field.
        var actualLibelle = op.Libelle.Trim();
        if (actualLibelle.Length > 60)
            actualLibelle = actualLibelle[..60];

        var sameDate = Math.Abs((actualDateUtc - keyDateUtc).TotalSeconds) <= 2;
        var sameType = string.Equals(op.Type, parts[3], StringComparison.OrdinalIgnoreCase);
        var sameLibelle = string.Equals(actualLibelle, parts[4], StringComparison.OrdinalIgnoreCase);
        return sameDate && sameType && sameLibelle;
    }

    private static string MovementSignature(string type, decimal amount, string motif, string libelle, DateTime dateUtc)
        => $"{type.Trim()}|{amount.ToString("0.##", CultureInfo.InvariantCulture)}|{motif.Trim()}|{libelle.Trim()}|{dateUtc:yyyyMMddHHmmss}";

    private static int ResolveFallbackUserId(List<User> users)
    {
        // The choice goes from an active admin, to any active user, to the first user; an empty
        // list gives 0.
        var admin = users.FirstOrDefault(u => u.IsAdmin && u.Actif) ?? users.FirstOrDefault(u => u.Actif) ?? users.FirstOrDefault();
        return admin?.Id ?? 0;
    }

    private static int? ResolveUserId(List<User> users, string email, string name)
    {
        // A non-blank e-mail is tried first, trimmed and compared case-insensitively; if nothing
        // matches, the code falls through to the name.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var key = email.Trim().ToLowerInvariant();
            var byEmail = users.FirstOrDefault(u => (u.Email ?? string.Empty).Trim().ToLowerInvariant() == key);
            if (byEmail != null)
                return byEmail.Id;
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            var key = name.Trim().ToLowerInvariant();
            // The name may equal a user's Nom, DisplayName or e-mail, and with duplicates the
            // first user in list order wins; the method returns null when neither step finds
            // anyone.
            var byName = users.FirstOrDefault(u =>
                (u.Nom ?? string.Empty).Trim().ToLowerInvariant() == key
                || u.DisplayName.Trim().ToLowerInvariant() == key
                || (u.Email ?? string.Empty).Trim().ToLowerInvariant() == key);
            if (byName != null)
                return byName.Id;
        }

        return null;
    }

    /// <summary>
    /// Name of a local user for a payload (null for a null or unknown id); read back by ResolveUserId.
    /// </summary>
    private static string? ResolveUserName(int? userId, Dictionary<int, User> usersById)
        => userId.HasValue && usersById.TryGetValue(userId.Value, out var u) ? u.Nom : null;

    /// <summary>
    /// Trimmed number of a local account for a payload (null for a null or unknown id or a blank number).
    /// </summary>
    private static string? ResolveAccountName(int? accountId, Dictionary<int, Account> accountsById)
        => accountId.HasValue && accountsById.TryGetValue(accountId.Value, out var a) && !string.IsNullOrWhiteSpace(a.Numero)
            ? a.Numero.Trim()
            : null;

    /// <summary>Trimmed number of a local cash session (null for a null or unknown id or a blank number); read back by ResolveSessionId.</summary>
    private static string? MapCashSessionReference(int? sessionId, Dictionary<int, CashSession> sessionsById)
        => sessionId.HasValue && sessionsById.TryGetValue(sessionId.Value, out var s) && !string.IsNullOrWhiteSpace(s.Numero)
            ? s.Numero.Trim()
            : null;

    /// <summary>Trimmed, lower-cased e-mail of a local user (null for a null or unknown id or a blank e-mail); read back by ResolveUserId.</summary>
    private static string? MapUserReference(int? userId, Dictionary<int, User> usersById)
        => userId.HasValue && usersById.TryGetValue(userId.Value, out var u) && !string.IsNullOrWhiteSpace(u.Email)
            ? u.Email.Trim().ToLowerInvariant()
            : null;

    /// <summary>Trimmed number of a local sale (null for a null or unknown id or a blank number), matched by number on the receiving side.</summary>
    private static string? MapSaleReference(int? saleId, Dictionary<int, Sale> salesById)
        => saleId.HasValue && salesById.TryGetValue(saleId.Value, out var s) && !string.IsNullOrWhiteSpace(s.Numero)
            ? s.Numero.Trim()
            : null;

    private static Customer? ResolveCustomerByName(List<Customer> customers, string name)
    {
        // A blank name returns null instead of matching a customer whose Nom is empty.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var key = name.Trim().ToLowerInvariant();
        return customers.FirstOrDefault(c => (c.Nom ?? string.Empty).Trim().ToLowerInvariant() == key);
    }

    private static int? ResolveSessionId(List<CashSession> sessions, string sessionNumber)
    {
        if (string.IsNullOrWhiteSpace(sessionNumber))
            return null;

        // Both sides are trimmed and compared case-insensitively; the first match in list order
        // wins.
        return sessions.FirstOrDefault(s => string.Equals(s.Numero.Trim(), sessionNumber.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
    }

    private static int? ResolveEntryId(Dictionary<string, int> entriesByNum, string numero)
    {
        if (string.IsNullOrWhiteSpace(numero))
            return null;

        // Only the lookup value is trimmed here; whether case matters depends on the comparer the
        // caller gave the dictionary.
        return entriesByNum.TryGetValue(numero.Trim(), out var id) ? id : null;
    }

    private static async Task<Account> ResolveOrCreateAccountAsync(AppDbContext db, List<Account> accounts, string numero, string fallbackLabel, CancellationToken ct)
    {
        var num = numero.Trim();
        // An existing account matches on its trimmed number, ignoring case, so "411a" finds "411A"
        // and no duplicate is created.
        var existing = accounts.FirstOrDefault(a => string.Equals(a.Numero.Trim(), num, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing;

        // The class comes from the first digit, so "571000" gives 5; a number that starts with a
        // letter or 0 falls back to 4.
        var cls = InferClass(num);
        var account = new Account
        {
            Numero = num,
            Libelle = string.IsNullOrWhiteSpace(fallbackLabel) ? "Compte " + num : fallbackLabel.Trim(),
            Classe = cls,
            SensNormal = cls is 1 or 4 or 7 ? "Credit" : "Debit",
            Type = num.StartsWith("57", StringComparison.Ordinal) ? "Caisse"
                : num.StartsWith("52", StringComparison.Ordinal) ? "Banque"
                : num.StartsWith("58", StringComparison.Ordinal) || num.StartsWith("53", StringComparison.Ordinal) ? "MobileMoney"
                : "Autre",
            Actif = true,
            EstSysteme = false
        };
        db.Accounts.Add(account);
        // Saving here assigns the Id that callers need for foreign keys; adding the account to the
        // list stops a second creation later in the same pass.
        await db.SaveChangesAsync(ct);
        accounts.Add(account);
        return account;
    }

    private static async Task<FiscalYear> ResolveOrCreateFiscalYearAsync(AppDbContext db, List<FiscalYear> fiscalYears, string fyKey, DateTime entryDate, CancellationToken ct)
    {
        // Any known year that contains the entry date is used, and fyKey is then ignored.
        var matching = fiscalYears.FirstOrDefault(f => f.ContainsDate(entryDate));
        if (matching != null)
            return matching;

        // The calendar year of the entry date is the default; the key's dates replace it only when
        // the key splits into exactly two parts that both parse as yyyyMMdd.
        var start = new DateTime(entryDate.Year, 1, 1);
        var end = new DateTime(entryDate.Year, 12, 31);
        var parts = (fyKey ?? string.Empty).Split('-');
        if (parts.Length == 2
            && DateTime.TryParseExact(parts[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
            && DateTime.TryParseExact(parts[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
        {
            start = s;
            end = e;
        }

        var fy = new FiscalYear
        {
            Libelle = $"Exercice {start.Year}",
            DateDebut = start,
            DateFin = end,
            Statut = "Ouvert"
        };
        db.FiscalYears.Add(fy);
        await db.SaveChangesAsync(ct);
        fiscalYears.Add(fy);
        return fy;
    }

    private static async Task<Supplier> ResolveOrCreateSupplierAsync(AppDbContext db, List<Supplier> suppliers, string? name, string? email, CancellationToken ct)
    {
        // Every nameless supplier falls back to the same placeholder name, so all of them resolve
        // to one shared row.
        var safeName = string.IsNullOrWhiteSpace(name) ? "Fournisseur synchronisé" : name.Trim();
        var nameKey = SupplierNameNormalization.Normalize(safeName);
        // Matching also re-normalizes each stored Name, so a row is found even when its stored
        // NameKey differs from the normalized form of its Name.
        var existing = suppliers.FirstOrDefault(s =>
            string.Equals(s.NameKey, nameKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(SupplierNameNormalization.Normalize(s.Name), nameKey, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing;

        var created = new Supplier
        {
            Name = safeName,
            NameKey = nameKey,
            Email = email?.Trim() ?? string.Empty,
            Statut = "Actif",
            DateCreation = DateTime.Now
        };
        db.Suppliers.Add(created);
        await db.SaveChangesAsync(ct);
        suppliers.Add(created);
        return created;
    }

    private static string BuildRefundKey(string creditNoteNumero, DateTime dateUtc, string mode, decimal montant, string? reference)
        => $"{creditNoteNumero.Trim()}|{dateUtc.ToUniversalTime():yyyyMMddHHmmss}|{(mode ?? string.Empty).Trim()}|{montant:0.##}|{(reference ?? string.Empty).Trim()}";

    private static async Task<Product> ResolveOrCreateProductAsync(
        AppDbContext db,
        List<Product> products,
        ProductCategory defaultCategory,
        string? reference,
        string? barcode,
        string? name,
        decimal price,
        decimal tvaRate,
        CancellationToken ct)
    {
        // Lookups go by reference, then barcode, then name, each trimmed and case-insensitive; the
        // first hit stops the search.
        if (!string.IsNullOrWhiteSpace(reference))
        {
            var existing = products.FirstOrDefault(p =>
                string.Equals(p.Reference?.Trim(), reference.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
        }

        if (!string.IsNullOrWhiteSpace(barcode))
        {
            var existing = products.FirstOrDefault(p =>
                string.Equals(p.CodeBarre?.Trim(), barcode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            var existing = products.FirstOrDefault(p =>
                string.Equals(p.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
        }

        // Without a reference, the product gets "SYNC-" plus the first 8 hex digits of a new Guid,
        // upper-cased.
        var safeReference = !string.IsNullOrWhiteSpace(reference)
            ? reference.Trim()
            : "SYNC-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

        // The created product is non-stocked and archived; the one price is used as both sale and
        // purchase price, negative values become 0, and the rate is clamped to 0–100.
        var created = new Product
        {
            Reference = safeReference,
            CodeBarre = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? safeReference : name.Trim(),
            Categorie = defaultCategory.FullName,
            CategoryId = defaultCategory.Id,
            ItemType = "NonStocke",
            Price = Math.Max(0, price),
            PrixAchat = Math.Max(0, price),
            TauxTva = Math.Clamp(tvaRate, 0, 100),
            IsArchived = true,
            DateCreation = DateTime.Now,
        };

        db.Products.Add(created);
        await db.SaveChangesAsync(ct);
        products.Add(created);
        return created;
    }

    private static int InferClass(string numero)
    {
        // Only a leading digit from 1 to 7 is used as the class; an empty string, a 0, an 8, a 9
        // or a letter gives 4.
        if (!string.IsNullOrEmpty(numero) && numero[0] >= '1' && numero[0] <= '7')
            return numero[0] - '0';
        return 4;
    }

    private static DateTime ToUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
        };
}
