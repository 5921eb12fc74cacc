/*
 * Hands out and previews sequential document numbers for each series, where a series is a document
 * type, a device code, a year and, for journal entries, a fiscal year. The counters live in a
 * SQLite table, DocumentCounters, which is created on demand. Each allocation first resolves the
 * device code and builds both a display prefix and a series key. It then derives a floor from the
 * highest matching number already in the database or tracked by the context. Finally it runs an
 * upsert that sets the counter to max(counter, floor) + 1 and returns that value. Peek methods
 * compute the same value without writing. Server high-water marks can only raise counters, never
 * lower them.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Numérotation centralisée des documents locaux : devis, factures, avoirs,
/// écritures, caisse. La génération inclut le code poste sur 16 caractères.
///
/// Le format est <c>TYPE-CODEPOSTE-YYYY-NNNN</c>, par exemple
/// <c>FAC-7K2M9P4Q8W1RT6YH-2026-0042</c>. Le compteur reste local et atomique.
///
/// Chaque série (type + code poste + exercice) possède son compteur dédié.
/// </summary>
public static class DocumentNumberingService
{
    /// <summary>Override du code poste, positionné pendant l'application
    /// d'une copie du cloud (émetteur d'origine ≠ poste local).</summary>
    public static string? DeviceCodeOverride
    {
        // The value is held in an AsyncLocal, so each async flow sees its own override. A value
        // set inside an awaited callee does not flow back to the caller once it returns.
        get => _deviceCodeOverride.Value;
        set => _deviceCodeOverride.Value = value;
    }

    // ------------------------------------------------------------------
    // Normalisation et résolution du poste
    // ------------------------------------------------------------------

    /// <summary>
    /// Normalise un code poste saisi ou obtenu depuis le cloud.
    /// Format canonique : identifiant technique (<c>[A-Z0-9]{1,16}</c>) suivi
    /// d'un code visible optionnel (<c>-[A-Z0-9]{1,8}</c>), par exemple
    /// <c>7K2M9P4Q8W1RT6YH-MP25</c>.
    /// </summary>
    public static string? NormalizeDeviceCode(string? raw)
    {
        // Null, empty or whitespace-only input yields null rather than an exception.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Trimming and upper-casing happen before the pattern check, so " 7k2m-mp25 " becomes
        // "7K2M-MP25". Input of 17 technical characters or containing an underscore fails the
        // check and returns null.
        var normalized = raw.Trim().ToUpperInvariant();
        return DeviceCodeRegex.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>Résout le code du poste actif : paramètre explicite, sinon
    /// override (application d'une copie cloud), sinon
    /// <see cref="CloudInstallation.DeviceCode"/>.</summary>
    public static string? ResolveActiveDeviceCode(string? explicitDeviceCode = null)
    {
        // A non-blank explicit code wins even when it is invalid. In that case it normalizes to
        // null and the override and installation code are not tried, so callers fall back to a
        // prefix without a device code.
        if (!string.IsNullOrWhiteSpace(explicitDeviceCode)) return NormalizeDeviceCode(explicitDeviceCode);
        if (!string.IsNullOrWhiteSpace(DeviceCodeOverride)) return NormalizeDeviceCode(DeviceCodeOverride);
        return NormalizeDeviceCode(CloudInstallation.Current.DeviceCode);
    }

    /// <summary>Préfixe de série d'un type d'année : <c>FAC-CODE-2026-</c>
    /// (ou <c>FAC-2026-</c> si le code n'est pas encore connu). Sert aux
    /// requêtes d'écart avec la base ; le compteur, lui, utilise
    /// <see cref="BuildSeriesKey"/>.</summary>
    public static string BuildPrefix(string docCode, int year, string? deviceCode = null)
    {
        // The code is resolved again here. Passing an already normalized code is harmless because
        // normalizing it returns it unchanged.
        var code = ResolveActiveDeviceCode(deviceCode);
        // With FAC, 2026 and code 7K2M this gives "FAC-7K2M-2026-". With no resolvable code it
        // gives "FAC-2026-".
        return string.IsNullOrEmpty(code) ? $"{docCode}-{year}-" : $"{docCode}-{code}-{year}-";
    }

    /// <summary>Clé de série : <c>FAC-CODE-2026[-FYN]</c>.
    /// L'exercice éventuel est ajouté sous la forme <c>-FY{N}</c>.</summary>
    public static string BuildSeriesKey(string docCode, int year, string? deviceCode = null, int? fiscalYearId = null)
    {
        var code = ResolveActiveDeviceCode(deviceCode);
        // With ECR, 2026, code 7K2M and fiscal year 3 the key is "ECR-7K2M-2026-FY3". Without a
        // fiscal year the key for FAC is "FAC-7K2M-2026", which is the prefix minus its trailing
        // hyphen.
        var fy = fiscalYearId is null ? string.Empty : $"-FY{fiscalYearId}";
        return string.IsNullOrEmpty(code)
            ? $"{docCode}-{year}{fy}"
            : $"{docCode}-{code}-{year}{fy}";
    }

    /// <summary>Capture l'identité de l'installation et de l'utilisateur émetteur.</summary>
    public static DocumentOriginInfo CaptureOrigin(AppDbContext db, int? explicitUserId = null)
    {
        var install = CloudInstallation.Current;
        // The device code falls back to "LOCAL" when none can be resolved, so the origin always
        // carries a device label.
        var device = ResolveActiveDeviceCode() ?? "LOCAL";
        // The unique id prefers DeviceId and falls back to InstallationId when DeviceId is blank.
        var deviceUid = string.IsNullOrWhiteSpace(install.DeviceId) ? install.InstallationId : install.DeviceId;
        // The display name falls back first to the machine name and then to "Poste local".
        var deviceName = string.IsNullOrWhiteSpace(install.DeviceName) ? (!string.IsNullOrWhiteSpace(Environment.MachineName) ? Environment.MachineName : "Poste local") : install.DeviceName;

        string? userName;
        var userId = explicitUserId ?? CurrentSession.CurrentUser?.Id;
        // The session user is used when no explicit id was given or when it matches the session,
        // which avoids any database lookup. With no explicit id, userId takes the session id.
        if (CurrentSession.CurrentUser is { } session &&
            (userId is null || session.Id == userId))
        {
            userName = session.Nom;
            userId ??= session.Id;
        }
        else if (userId is { } id)
        {
            // Tracked entities are checked first, which also finds users added but not yet saved.
            // Only then does a no-tracking query run.
            var fromLocal = db.Users.Local.FirstOrDefault(u => u.Id == id)?.Nom;
            userName = fromLocal ?? db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.Nom).FirstOrDefault();
        }
        else
        {
            userName = null;
        }

        // A blank or missing name is recorded as "Système". Non-blank names are trimmed, and the
        // timestamp is taken in UTC.
        return new DocumentOriginInfo(
            device,
            deviceUid,
            deviceName,
            userId,
            string.IsNullOrWhiteSpace(userName) ? "Système" : userName.Trim(),
            DateTime.UtcNow);
    }

    /// <summary>Réserve le prochain numéro FAC du poste local.</summary>
    public static string AllocateNextInvoiceNumber(AppDbContext db,
                                                   int? year = null,
                                                   string? deviceCode = null)
    {
        // The default year comes from the local clock, not UTC, so around midnight on 31 December
        // the series may differ from a UTC reading.
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("FAC", y, code);
        var key = BuildSeriesKey("FAC", y, code);
        // The invoice floor combines the Sales table, tracked Sales, non-draft SalesDocuments in
        // the database that carry this prefix, and tracked non-draft SalesDocuments. The ToList
        // call runs that database query immediately. ComputeFloor still filters every number by
        // prefix.
        var floor = ComputeFloor(db, "Sales", prefix,
            db.Sales.Local.Select(s => s.Numero)
              .Concat(db.SalesDocuments.AsNoTracking()
                        .Where(d => !d.EstBrouillon && d.Numero.StartsWith(prefix))
                        .Select(d => d.Numero).ToList())
              .Concat(db.SalesDocuments.Local.Where(d => !d.EstBrouillon).Select(d => d.Numero)));
        // A missing code is stored as an empty string because the DeviceCode column is NOT NULL.
        var sequence = IncrementCounterAtomically(db, key, prefix, "FAC", code ?? string.Empty, y, floor);
        // Sequence 42 with prefix "FAC-7K2M-2026-" gives "FAC-7K2M-2026-0042". D4 is only a
        // minimum width, so 12345 prints as five digits.
        return FormatNumber(prefix, sequence);
    }

    /// <summary>Prochain numéro FAC visible, sans réservation. La séquence
    /// réellement figée à l'enregistrement peut différer si le compteur a
    /// progressé entre-temps.</summary>
    public static string PeekNextInvoiceNumber(AppDbContext db,
                                               int? year = null,
                                               string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("FAC", y, code);
        var key = BuildSeriesKey("FAC", y, code);
        var floor = ComputeFloor(db, "Sales", prefix,
            db.Sales.Local.Select(s => s.Numero)
              .Concat(db.SalesDocuments.AsNoTracking()
                        .Where(d => !d.EstBrouillon && d.Numero.StartsWith(prefix))
                        .Select(d => d.Numero).ToList())
              .Concat(db.SalesDocuments.Local.Where(d => !d.EstBrouillon).Select(d => d.Numero)));
        // Nothing is written here, so two callers can preview the same number. For example,
        // counter 41 and floor 45 display 0046.
        var current = ReadCounterValue(db, key);
        return FormatNumber(prefix, Math.Max(current, floor) + 1);
    }

    /// <summary>Réserve le prochain numéro BROUILLON-xxx local.</summary>
    public static string AllocateNextDraftNumber(AppDbContext db,
                                                 int? year = null,
                                                 string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        // Draft numbers carry no year in either the prefix or the key. The year is only stored in
        // the counter row, so the draft counter keeps running across years.
        var devicePart = string.IsNullOrEmpty(code) ? string.Empty : $"{code}-";
        string prefix = $"BROUILLON-{devicePart}";
        string key = string.IsNullOrEmpty(code) ? "BROUILLON" : $"BROUILLON-{code}";

        // Le plancher est le plus grand numéro existant pour le poste courant.
        var floor = ComputeFloor(db, "SalesDocuments", prefix,
            db.SalesDocuments.Local.Select(d => d.Numero));
        // The floor here comes only from the SalesDocuments table and the tracked SalesDocuments.
        var sequence = IncrementCounterAtomically(db, key, prefix, "BROUILLON",
            code ?? string.Empty, y, floor);
        // Drafts are padded to three digits, for example "BROUILLON-7K2M-007". ComputeFloor still
        // parses "007" as 7 after stripping the prefix.
        return $"{prefix}{sequence:D3}";
    }

    /// <summary>Variante polymorphe : choisit le bon générateur via
    /// <see cref="SalesDocumentType.GetPrefix"/>.</summary>
    public static string AllocateNextSalesDocumentNumber(AppDbContext db, string? docType,
                                                         int? year = null,
                                                         string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var prefix = SalesDocumentType.GetPrefix(docType);
        // FAC and AV are routed to their dedicated methods so that their wider floors, which span
        // Sales and CreditNotes, apply.
        if (prefix == "FAC") return AllocateNextInvoiceNumber(db, y, deviceCode);
        if (prefix == "AV") return AllocateNextCreditNoteNumber(db, y, deviceCode);

        // Every other type uses a prefix and key built from the type's own prefix and a floor
        // drawn only from SalesDocuments.
        var code = ResolveActiveDeviceCode(deviceCode);
        var full = BuildPrefix(prefix, y, code);
        var key = BuildSeriesKey(prefix, y, code);

        var floor = ComputeFloor(db, "SalesDocuments", full,
            db.SalesDocuments.Local.Select(d => d.Numero));
        var sequence = IncrementCounterAtomically(db, key, full, prefix, code ?? string.Empty, y, floor);
        return FormatNumber(full, sequence);
    }

    /// <summary>Aperçu non réservé du prochain numéro d'un type.</summary>
    public static string PeekNextSalesDocumentNumber(AppDbContext db, string? docType,
                                                     int? year = null,
                                                     string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var prefix = SalesDocumentType.GetPrefix(docType);
        // This mirrors the allocation routing, so previews use the same floors as the reservations
        // they announce.
        if (prefix == "FAC") return PeekNextInvoiceNumber(db, y, deviceCode);
        if (prefix == "AV") return PeekNextCreditNoteNumber(db, y, deviceCode);

        var code = ResolveActiveDeviceCode(deviceCode);
        var full = BuildPrefix(prefix, y, code);
        var key = BuildSeriesKey(prefix, y, code);
        var floor = ComputeFloor(db, "SalesDocuments", full,
            db.SalesDocuments.Local.Select(d => d.Numero));
        var current = ReadCounterValue(db, key);
        return FormatNumber(full, Math.Max(current, floor) + 1);
    }

    /// <summary>Réserve le prochain numéro d'avoir du poste local.</summary>
    public static string AllocateNextCreditNoteNumber(AppDbContext db,
                                                      int? year = null,
                                                      string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("AV", y, code);
        var key = BuildSeriesKey("AV", y, code);
        // Unlike the invoice floor, this one does not exclude drafts. Every SalesDocument whose
        // number starts with the AV prefix counts, along with the CreditNotes table and tracked
        // credit notes.
        var floor = ComputeFloor(db, "CreditNotes", prefix,
            db.CreditNotes.Local.Select(c => c.Numero)
              .Concat(db.SalesDocuments.AsNoTracking()
                        .Where(d => d.Numero.StartsWith(prefix))
                        .Select(d => d.Numero).ToList())
              .Concat(db.SalesDocuments.Local.Select(d => d.Numero)));
        var sequence = IncrementCounterAtomically(db, key, prefix, "AV", code ?? string.Empty, y, floor);
        return FormatNumber(prefix, sequence);
    }

    /// <summary>Prochain numéro AV visible, sans réservation.</summary>
    public static string PeekNextCreditNoteNumber(AppDbContext db,
                                                  int? year = null,
                                                  string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("AV", y, code);
        var key = BuildSeriesKey("AV", y, code);
        var floor = ComputeFloor(db, "CreditNotes", prefix,
            db.CreditNotes.Local.Select(c => c.Numero)
              .Concat(db.SalesDocuments.AsNoTracking()
                        .Where(d => d.Numero.StartsWith(prefix))
                        .Select(d => d.Numero).ToList())
              .Concat(db.SalesDocuments.Local.Select(d => d.Numero)));
        // Counter 0 with floor 0 previews sequence 0001.
        var current = ReadCounterValue(db, key);
        return FormatNumber(prefix, Math.Max(current, floor) + 1);
    }

    /// <summary>Réserve le prochain numéro d'écriture comptable du poste local.</summary>
    public static string AllocateNextJournalEntryNumber(AppDbContext db,
                                                       int fiscalYearId,
                                                       int year,
                                                       string? deviceCode = null)
    {
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("ECR", year, code);
        // The fiscal year appears in the key but not in the prefix. Two fiscal years in the same
        // calendar year therefore keep separate counters while sharing a display prefix.
        var key = BuildSeriesKey("ECR", year, code, fiscalYearId);
        // Plancher limité au même exercice : le compteur est unique par
        // exercice (clé ECR-CODE-YYYY-FY{N}).
        var floor = ComputeFloor(db, "JournalEntries", prefix,
            db.JournalEntries.Local.Where(e => e.FiscalYearId == fiscalYearId).Select(e => e.Numero),
            extraCondition: $"FiscalYearId = {fiscalYearId.ToString(CultureInfo.InvariantCulture)}");
        var sequence = IncrementCounterAtomically(db, key, prefix, "ECR", code ?? string.Empty, year, floor);
        return FormatNumber(prefix, sequence);
    }

    /// <summary>Prochain numéro d'écriture visible, sans réservation.</summary>
    public static string PeekNextJournalEntryNumber(AppDbContext db,
                                                   int fiscalYearId,
                                                   int year,
                                                   string? deviceCode = null)
    {
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("ECR", year, code);
        var key = BuildSeriesKey("ECR", year, code, fiscalYearId);
        // Same fiscal-year filtering as the allocation, so the preview matches what
        // AllocateNextJournalEntryNumber would reserve.
        var floor = ComputeFloor(db, "JournalEntries", prefix,
            db.JournalEntries.Local.Where(e => e.FiscalYearId == fiscalYearId).Select(e => e.Numero),
            extraCondition: $"FiscalYearId = {fiscalYearId.ToString(CultureInfo.InvariantCulture)}");
        var current = ReadCounterValue(db, key);
        return FormatNumber(prefix, Math.Max(current, floor) + 1);
    }

    /// <summary>Réserve le prochain numéro SES pour une nouvelle session de caisse.</summary>
    public static string AllocateNextCashSessionNumber(AppDbContext db,
                                                      int? year = null,
                                                      string? deviceCode = null)
    {
        int y = year ?? DateTime.Now.Year;
        var code = ResolveActiveDeviceCode(deviceCode);
        var prefix = BuildPrefix("SES", y, code);
        var key = BuildSeriesKey("SES", y, code);
        // The floor comes from the CashSessions table and tracked sessions only.
        var floor = ComputeFloor(db, "CashSessions", prefix,
            db.CashSessions.Local.Select(s => s.Numero));
        var sequence = IncrementCounterAtomically(db, key, prefix, "SES", code ?? string.Empty, y, floor);
        return FormatNumber(prefix, sequence);
    }

    /// <summary>
    /// Relève les compteurs locaux au niveau des plus hautes séquences connues
    /// par le serveur cloud. Cette opération est idempotente. Elle empêche un
    /// poste resté longtemps hors ligne de réserver un numéro déjà pris ailleurs.
    /// </summary>
    public static async System.Threading.Tasks.Task ApplyServerHighWaterMarksAsync(
        AppDbContext db,
        System.Collections.Generic.IEnumerable<DocumentSeriesHighWaterMark>? marks)
    {
        // Null input does nothing.
        if (marks is null) return;
        // Marks with a blank key or a non-positive sequence are dropped. If none remain, the
        // method returns before touching the database, so no table is created.
        var valid = marks?
            .Where(m => !string.IsNullOrWhiteSpace(m.SeriesKey) && m.LastSequence > 0)
            .ToList() ?? new System.Collections.Generic.List<DocumentSeriesHighWaterMark>();
        if (valid.Count == 0) return;

        EnsureCounterTableExists(db);
        // The round-trip "O" format keeps UpdatedAtUtc as a sortable ISO 8601 string.
        var nowIso = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        // Commands join the context's current transaction when one exists, so raised marks commit
        // or roll back with it.
        var tx = db.Database.CurrentTransaction?.GetDbTransaction();
        foreach (var item in valid)
        {
            // An invalid or blank device code becomes an empty string, giving a prefix without a
            // code. A blank DocType defaults to FAC.
            var code = NormalizeDeviceCode(item.DeviceCode) ?? string.Empty;
            var docType = string.IsNullOrWhiteSpace(item.DocType) ? "FAC" : item.DocType.Trim().ToUpperInvariant();
            var prefix = string.IsNullOrEmpty(code)
                ? $"{docType}-{item.Year}-"
                : $"{docType}-{code}-{item.Year}-";
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // On conflict only LastValue and UpdatedAtUtc change, and MAX keeps the higher value.
            // Local 40 with server 55 becomes 55, after which the next allocation yields 56. Local
            // 60 with server 55 stays 60.
            cmd.CommandText = @"
                INSERT INTO DocumentCounters (SeriesKey, Prefix, DocType, DeviceCode, Year, LastValue, UpdatedAtUtc)
                VALUES (@key, @prefix, @docType, @deviceCode, @year, @seq, @now)
                ON CONFLICT(SeriesKey) DO UPDATE SET
                    LastValue = MAX(DocumentCounters.LastValue, excluded.LastValue),
                    UpdatedAtUtc = excluded.UpdatedAtUtc;";
            // The key is taken from the mark as given, trimmed, and is not rebuilt from its parts.
            // It must therefore match the format BuildSeriesKey produces for the same series.
            AddParam(cmd, "@key", item.SeriesKey.Trim());
            AddParam(cmd, "@prefix", prefix);
            AddParam(cmd, "@docType", docType);
            AddParam(cmd, "@deviceCode", code);
            AddParam(cmd, "@year", item.Year);
            AddParam(cmd, "@seq", item.LastSequence);
            AddParam(cmd, "@now", nowIso);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Parse un numéro affiché : ancien format <c>TYPE-YYYY-NNNN</c> ou nouveau
    /// <c>TYPE-CODEPOSTE-YYYY-NNNN</c>.
    /// </summary>
    public static bool TryParseDocumentNumber(string numero,
                                              out string docType,
                                              out string? deviceCode,
                                              out int year,
                                              out long sequence,
                                              out string seriesKey)
    {
        // All outputs are reset first, so a false return leaves defaults rather than partial
        // values.
        docType = string.Empty;
        deviceCode = null;
        year = 0;
        sequence = 0;
        seriesKey = string.Empty;
        if (string.IsNullOrWhiteSpace(numero)) return false;

        // Empty entries are removed, so "FAC--2026-0042" is treated as three parts.
        var parts = numero.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs, spaces and separators. The year must fall within
        // 2000–2100 and the sequence must be at least 1. "FAC-2026-0042" yields FAC, 2026, 42 and
        // the key "FAC-2026".
        if (parts.Length == 3 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out year)
            && year is >= 2000 and <= 2100
            && long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
            && sequence > 0)
        {
            docType = parts[0].ToUpperInvariant();
            seriesKey = $"{docType}-{year}";
            return true;
        }

        // A device code containing its own hyphen produces five parts; its two pieces are joined
        // back into one device code.
        if ((parts.Length == 4 || parts.Length == 5) && int.TryParse(parts[^2], NumberStyles.None, CultureInfo.InvariantCulture, out year)
            && year is >= 2000 and <= 2100
            && long.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
            && sequence > 0)
        {
            // All parts between the type and the year are joined back together.
            // "FAC-7K2M-MP25-2026-0042" gives device "7K2M-MP25" and the key "FAC-7K2M-MP25-2026".
            docType = parts[0].ToUpperInvariant();
            deviceCode = NormalizeDeviceCode(string.Join("-", parts, 1, parts.Length - 3));
            // If the device part fails normalization, deviceCode is null and the key drops the
            // code but parsing still succeeds.
            seriesKey = string.IsNullOrEmpty(deviceCode) ? $"{docType}-{year}" : $"{docType}-{deviceCode}-{year}";
            return true;
        }
        // Fewer than three or more than five parts, or a bad year or sequence, end here.
        return false;
    }

    // ------------------------------------------------------------------
    // Implémentation
    // ------------------------------------------------------------------

    private static readonly Regex DeviceCodeRegex = new(@"^[A-Z0-9]{1,16}(?:-[A-Z0-9]{1,8})?$", RegexOptions.Compiled);
    /// <summary>
    /// This field backs DeviceCodeOverride.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> _deviceCodeOverride = new();

    /// <summary>
    /// digits is a minimum width for zero padding, not a maximum.
    /// </summary>
    private static string FormatNumber(string prefix, long sequence, int digits = 4)
        => prefix + sequence.ToString("D" + digits, CultureInfo.InvariantCulture);

    /// <summary>Plancher de séquence : maximum entre la base de données et les
    /// numéros présents en mémoire du contexte.</summary>
    private static long ComputeFloor(AppDbContext db, string table, string prefix,
                                     System.Collections.Generic.IEnumerable<string> localNumbers,
                                     string? extraCondition = null)
    {
        // The floor starts from AppDbContext.MaxSequenceInDatabase for the table, prefix, width 4
        // and optional condition. The in-memory numbers can then only raise it.
        long floor = AppDbContext.MaxSequenceInDatabase(db, table, prefix, 4, extraCondition);
        foreach (var n in localNumbers)
        {
            // Ordinal prefix matching skips nulls and numbers from other series. With the
            // code-less prefix "BROUILLON-", a number like "BROUILLON-7K2M-007" does match, but
            // its suffix "7K2M-007" fails to parse and is ignored.
            if (n is null || !n.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // The suffix after the prefix must be pure digits. "FAC-7K2M-2026-0042" with prefix
            // "FAC-7K2M-2026-" yields 42.
            if (long.TryParse(n.AsSpan(prefix.Length), NumberStyles.None,
                              CultureInfo.InvariantCulture, out var v) && v > floor)
                floor = v;
        }
        return floor;
    }

    private static long ReadCounterValue(AppDbContext db, string seriesKey)
    {
        // Even a read-only peek may create the counter table.
        EnsureCounterTableExists(db);
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        cmd.CommandText = "SELECT LastValue FROM DocumentCounters WHERE SeriesKey = @key;";
        AddParam(cmd, "@key", seriesKey);
        var raw = cmd.ExecuteScalar();
        // A missing row makes ExecuteScalar return null, which is read as 0, so a new series
        // previews from its floor alone.
        return raw is null or DBNull ? 0 : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
    }

    private static long IncrementCounterAtomically(AppDbContext db, string seriesKey, string prefix,
                                                   string docType, string deviceCode, int year, long floor)
    {
        EnsureCounterTableExists(db);
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        using var cmd = conn.CreateCommand();
        // Inside a caller's transaction, a rollback also undoes the reservation. Without one, the
        // increment commits immediately.
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();

        // UPSERT SQLite natif : LastValue = MAX(LastValue, @floor) + 1.
        // Si la ligne n'existe pas, LastValue vaut floor + 1 ; sinon, le compteur
        // repart au-dessus du plancher. Cette instruction est la source de
        // vérité de l'unicité locale du poste.
        cmd.CommandText = @"
            INSERT INTO DocumentCounters (SeriesKey, Prefix, DocType, DeviceCode, Year, LastValue, UpdatedAtUtc)
            VALUES (@key, @prefix, @docType, @deviceCode, @year, @floor + 1, @now)
            ON CONFLICT(SeriesKey) DO UPDATE SET
                LastValue = MAX(DocumentCounters.LastValue, @floor) + 1,
                Prefix = excluded.Prefix,
                UpdatedAtUtc = excluded.UpdatedAtUtc
            RETURNING LastValue;";
        // For example, stored LastValue 10 with floor 7 returns 11, and with floor 15 returns 16.
        // A missing row with floor 0 returns 1.
        AddParam(cmd, "@key", seriesKey);
        AddParam(cmd, "@prefix", prefix);
        AddParam(cmd, "@docType", docType);
        AddParam(cmd, "@deviceCode", deviceCode);
        AddParam(cmd, "@year", year);
        AddParam(cmd, "@floor", floor);
        AddParam(cmd, "@now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // The value returned by RETURNING is the reserved sequence. On conflict DocType,
        // DeviceCode and Year keep their first-inserted values.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This runs before every counter access. IF NOT EXISTS makes repeat calls a no-op.
    /// </summary>
    private static void EnsureCounterTableExists(AppDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        // The SeriesKey primary key is the uniqueness that ON CONFLICT(SeriesKey) relies on in
        // both upserts.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS DocumentCounters (
                SeriesKey TEXT NOT NULL CONSTRAINT PK_DocumentCounters PRIMARY KEY,
                Prefix TEXT NOT NULL,
                DocType TEXT NOT NULL,
                DeviceCode TEXT NOT NULL DEFAULT '',
                Year INTEGER NOT NULL DEFAULT 0,
                LastValue INTEGER NOT NULL DEFAULT 0,
                UpdatedAtUtc TEXT NOT NULL
            );";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Parameters are created through the generic DbCommand API. Names include the @ used in the
    /// SQL text.
    /// </summary>
    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
