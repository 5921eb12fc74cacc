/*
 * Provides the accounting helpers for fiscal years, the settings row, the period lock and Mobile
 * Money account matching. Most async methods take an optional context: when none is passed they
 * create one and dispose it in a finally block, and a caller's context is never disposed. The
 * Ensure methods check the lock date first and only then look up the open fiscal year for the
 * date. The lock date lives on the single settings row. SetPeriodLockAsync only lets that date
 * move within floors set by closed years, definitive closures and the go-live date. The Mobile
 * Money helpers turn a payment-mode string into an operator name, then look for a treasury account
 * by exact label, then by prefix, then by containment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    public const string InitialStockSourceType = "ProductInitialStock";
    public const string VariantInitialStockSourceType = "VariantInitialStock";

    #region Exercices

    /// <summary>
    /// Matches years with status "Ouvert" whose inclusive range holds the day. If open years
    /// overlap, the one that starts latest wins: with 01/01–31/12 and 01/07–30/06 both open, 15/09
    /// returns the 01/07 year.
    /// </summary>
    public static async Task<FiscalYear?> GetActiveFiscalYearForDateAsync(DateTime date, AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            // The time is dropped because CreateFiscalYearAsync stores DateFin at midnight, so
            // 31/12 at 18:00 must still match a year ending 31/12.
            var d = date.Date;
            return await db.FiscalYears
                .Where(f => f.Statut == "Ouvert" && f.DateDebut <= d && f.DateFin >= d)
                .OrderByDescending(f => f.DateDebut)
                .FirstOrDefaultAsync();
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    /// <summary>
    /// The lock is checked before the year lookup, so a locked date throws the lock message even
    /// when an open year covers it. When existingDb is null, each of the two calls opens and
    /// disposes its own context.
    /// </summary>
    public static async Task<FiscalYear> EnsureOpenFiscalYearAsync(DateTime date, AppDbContext? existingDb = null)
    {
        await AssertDateNotLockedAsync(date, existingDb);
        var fy = await GetActiveFiscalYearForDateAsync(date, existingDb);
        if (fy == null)
            throw new InvalidOperationException("Aucun exercice ouvert pour cette date. Créez-le dans Paramètres comptables.");
        return fy;
    }

    /// <summary>
    /// Synchrone, pour les écritures générées à la volée dans une transaction.
    /// </summary>
    public static FiscalYear? GetActiveFiscalYearForDate(DateTime date, AppDbContext db)
    {
        // This is the same query as the async version, run synchronously on the caller's context,
        // which is required and is not disposed here.
        var d = date.Date;
        return db.FiscalYears
            .Where(f => f.Statut == "Ouvert" && f.DateDebut <= d && f.DateFin >= d)
            .OrderByDescending(f => f.DateDebut)
            .FirstOrDefault();
    }

    /// <summary>Synchrone, pour les inventaires (sauvegarde de stock) écrits dans une transaction.</summary>
    public static FiscalYear EnsureOpenFiscalYear(DateTime date, AppDbContext db)
    {
        // The order matches the async version: lock check first, then the open-year lookup.
        AssertDateNotLocked(date, db);
        var fy = GetActiveFiscalYearForDate(date, db);
        if (fy == null)
            throw new InvalidOperationException("Aucun exercice ouvert pour cette date. Créez-le dans Paramètres comptables.");
        return fy;
    }

    /// <summary>
    /// The end must be strictly after the start. Overlap is tested only against open years, in
    /// three cases: the new start falls inside, the new end falls inside, or the new range encloses
    /// an existing one. With 01/01–31/12 open, 01/06–31/05 is rejected because its start falls
    /// inside. A closed year is not considered.
    /// </summary>
    public static async Task<FiscalYear> CreateFiscalYearAsync(string libelle, DateTime dateDebut, DateTime dateFin)
    {
        if (dateFin <= dateDebut) throw new ArgumentException("La date de fin doit être postérieure à la date de début.");
        await using var db = new AppDbContext();
        if (await db.FiscalYears.AnyAsync(f => f.Statut == "Ouvert" &&
            ((dateDebut >= f.DateDebut && dateDebut <= f.DateFin) ||
             (dateFin >= f.DateDebut && dateFin <= f.DateFin) ||
             (dateDebut <= f.DateDebut && dateFin >= f.DateFin))))
            throw new InvalidOperationException("Cet exercice chevauche un exercice existant.");
        // Both bounds are stored truncated to the day, which the date queries above rely on.
        var fy = new FiscalYear { Libelle = libelle.Trim(), DateDebut = dateDebut.Date, DateFin = dateFin.Date, Statut = "Ouvert" };
        db.FiscalYears.Add(fy);
        await db.SaveChangesAsync();
        LoggerService.Log("COMPTA", $"Création de l'exercice comptable « {fy.Libelle} » ({fy.PeriodeDisplay})");
        return fy;
    }

    #endregion

    #region Settings

    /// <summary>
    /// Returns the first settings row. If the table is empty, it inserts a row with Id 1 and saves
    /// at once, so even read paths such as GetLockDateAsync can write. On a caller's context, that
    /// SaveChangesAsync also commits any other pending changes tracked there.
    /// </summary>
    public static async Task<AccountingSetting> GetSettingsAsync(AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            var s = await db.AccountingSettings.FirstOrDefaultAsync();
            if (s == null)
            {
                s = new AccountingSetting { Id = 1 };
                db.AccountingSettings.Add(s);
                await db.SaveChangesAsync();
            }
            return s;
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    #endregion

    #region VERROU DE PÉRIODE (anti-antidatage)

    /// <summary>Date (inclusive) jusqu'à laquelle les écritures sont verrouillées, ou null si libre.</summary>
    public static async Task<DateTime?> GetLockDateAsync(AppDbContext? existingDb = null)
    {
        // Only the day part is returned. Null means no lock is set.
        var s = await GetSettingsAsync(existingDb);
        return s.DateVerrouillage?.Date;
    }

    /// <summary>Lève une exception si la date d'écriture tombe dans la période verrouillée.</summary>
    public static void AssertDateNotLocked(DateTime date, AppDbContext db)
    {
        // Reads the row directly and never creates it, so a missing settings row means no lock.
        // The comparison is inclusive: a lock on 31/03 blocks 31/03 and allows 01/04.
        try
        {
            var s = db.AccountingSettings.FirstOrDefault();
            if (s?.DateVerrouillage != null && date.Date <= s.DateVerrouillage.Value.Date)
                throw new InvalidOperationException(
                    $"Période verrouillée jusqu'au {s.DateVerrouillage.Value:dd/MM/yyyy}");
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            // A lock violation is rethrown unchanged. Any other failure is logged and wrapped in
            // InvalidOperationException, so the write is refused and callers handle one exception
            // type.
            LoggerService.LogException(ex, "AccountingService.AssertDateNotLocked");
            throw new InvalidOperationException(
                "Impossible de vérifier le verrouillage de la période comptable.", ex);
        }
    }

    /// <summary>
    /// Version asynchrone : évite l'usage de <c>FirstOrDefault()</c> synchrone.
    /// Lève si la date est dans la période verrouillée.
    /// </summary>
    public static async Task AssertDateNotLockedAsync(DateTime date, AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            // Unlike the synchronous version, this goes through GetSettingsAsync, so it may insert
            // the default row.
            var s = await GetSettingsAsync(db);
            if (s?.DateVerrouillage != null && date.Date <= s.DateVerrouillage.Value.Date)
                throw new InvalidOperationException(
                    $"Période verrouillée jusqu'au {s.DateVerrouillage.Value:dd/MM/yyyy}");
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "AccountingService.AssertDateNotLockedAsync");
            throw new InvalidOperationException(
                "Impossible de vérifier le verrouillage de la période comptable.", ex);
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Fixe (ou retire) la date de verrouillage des écritures. Admin uniquement.
    /// Reculer le verrou au-delà de sa valeur actuelle exige un motif (audité).
    /// </summary>
    public static async Task<AccountingSetting> SetPeriodLockAsync(DateTime? newLockDate, int userId, string? motif = null, AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            // Only an existing admin may proceed. Every floor check below runs before anything is
            // changed.
            var user = await db.Users.FindAsync(userId);
            if (user == null || !user.IsAdmin)
                throw new UnauthorizedAccessException("Seul un administrateur peut modifier le verrouillage des périodes.");


            var settings = await GetSettingsAsync(db);
            var oldLockDate = settings.DateVerrouillage;

            // The latest year with status "Cloture" sets a floor. With a closed year ending 31/12,
            // a new lock of 30/11 throws, 31/12 is accepted, and removing the lock is refused.
            var lastClosedFiscalYear = await db.FiscalYears
                .Where(f => f.Statut == "Cloture")
                .OrderByDescending(f => f.DateFin)
                .FirstOrDefaultAsync();
            if (lastClosedFiscalYear != null && newLockDate.HasValue &&
                newLockDate.Value.Date < lastClosedFiscalYear.DateFin.Date)
                throw new InvalidOperationException(
                    $"Le verrou ne peut pas reculer avant la fin du dernier exercice clôturé ({lastClosedFiscalYear.DateFin:dd/MM/yyyy}).");
            if (lastClosedFiscalYear != null && newLockDate is null)
                throw new InvalidOperationException(
                    $"Impossible de supprimer le verrouillage : un exercice est clôturé jusqu'au {lastClosedFiscalYear.DateFin:dd/MM/yyyy}.");

            // The definitive closure with the latest ClosedUntilDate is an absolute floor. A lock
            // earlier than that date, or removing the lock, is refused.
            var definitiveClosure = await db.PeriodClosures
                .OrderByDescending(c => c.ClosedUntilDate)
                .FirstOrDefaultAsync();
            if (definitiveClosure != null &&
                (newLockDate is null || newLockDate.Value.Date < definitiveClosure.ClosedUntilDate.Date))
                throw new InvalidOperationException(
                    $"Une clôture définitive de période verrouille irrévocablement les écritures jusqu'au {definitiveClosure.ClosedUntilDate:dd/MM/yyyy}.");

            // The floor is the day before the date returned by GoLiveService: a go-live on 10/03
            // allows a lock on 09/03 or later.
            var lastGoLiveDate = await Commissioning.GoLiveService.GetGoLiveDateAsync(db);
            if (lastGoLiveDate.HasValue &&
                (newLockDate is null ||
                 newLockDate.Value.Date < lastGoLiveDate.Value.AddDays(-1)))
                throw new InvalidOperationException(
                    $"La mise en service a été validée le {lastGoLiveDate.Value:dd/MM/yyyy} : les périodes antérieures restent verrouillées (verrou au plus tôt le {lastGoLiveDate.Value.AddDays(-1):dd/MM/yyyy}).");

            // Today and future dates are rejected, so the latest allowed lock is yesterday.
            if (newLockDate != null && newLockDate.Value.Date >= DateTime.Today.Date)
                throw new ArgumentException("La date de verrouillage doit être au plus la veille (date passée).");

            // A motif is required only when an existing lock moves earlier. Setting a first lock
            // or moving it later needs none. Removal logs the motif or a dash, and it is reachable
            // only when none of the three floors exists.
            if (oldLockDate.HasValue && newLockDate.HasValue && newLockDate.Value.Date < oldLockDate.Value.Date)
            {
                if (string.IsNullOrWhiteSpace(motif)) throw new ArgumentException("Un motif est obligatoire pour reculer le verrouillage de période.");
                LoggerService.Log("COMPTA_VERROU", $"Recul du verrou de période du {oldLockDate.Value:dd/MM/yyyy} au {newLockDate.Value:dd/MM/yyyy} par {user.Nom} (#{userId}). Motif : {motif.Trim()}");
            }
            else if (newLockDate != null)
                LoggerService.Log("COMPTA_VERROU", $"Verrouillage des périodes fixé au {newLockDate.Value:dd/MM/yyyy} par {user.Nom} (#{userId})");
            else
                LoggerService.Log("COMPTA_VERROU", $"Suppression du verrouillage des périodes par {user.Nom} (#{userId}). Motif : {motif ?? "—"}");

            // The lock is stored truncated to the day, and the save happens only after every check
            // and log above has passed.
            settings.DateVerrouillage = newLockDate?.Date;
            settings.DerniereMiseAJour = DateTime.Now;
            await db.SaveChangesAsync();
            Cloud.CloudSync.RequestCatalogSync(false);
            return settings;
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    /// <summary>Liste les clôtures définitives (la plus récente en tête).</summary>
    public static async Task<List<PeriodClosure>> GetPeriodClosuresAsync(AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            // The list is read-only, because tracking is off, and sorted with the latest closure
            // first. An empty table gives an empty list.
            return await db.PeriodClosures.AsNoTracking().OrderByDescending(c => c.ClosedUntilDate).ToListAsync();
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    #endregion

    #region Ecritures automatiques

    /// <summary>Indique si une écriture comptable existe déjà pour (source_type, source_id).</summary>
    public static async Task<bool> HasEntryForSourceAsync(string sourceType, int sourceId, AppDbContext? existingDb = null)
    {
        bool dispose = false;
        var db = existingDb;
        if (db == null) { db = new AppDbContext(); dispose = true; }
        try
        {
            // Matches the exact (SourceType, SourceId) pair, and no matching row yields false.
            return await db.JournalEntries.AnyAsync(e => e.SourceType == sourceType && e.SourceId == sourceId);
        }
        finally
        {
            if (dispose) await db.DisposeAsync();
        }
    }

    /// <summary>
    /// A preferred id is kept only if that user exists. Otherwise the first id the unordered query
    /// returns is used, and with no users at all the result is 1.
    /// </summary>
    private static async Task<int> ResolveValidUserIdAsync(int? preferredUserId, AppDbContext db)
    {
        // Préférence explicite si elle pointe vers un utilisateur réel.
        if (preferredUserId.HasValue && await db.Users.AnyAsync(u => u.Id == preferredUserId.Value))
            return preferredUserId.Value;
        // Sinon premier utilisateur de la base (évite la violation de FK
        // quand la base n'a pas d'utilisateur Id=1).
        var fallback = await db.Users.Select(u => (int?)u.Id).FirstOrDefaultAsync();
        return fallback ?? 1;
    }
    #endregion

    #region Mobile Money

    /// <summary>Indique si le mode de paiement désigne un paiement Mobile Money.</summary>
    internal static bool IsMobileMoneyMode(string? mode)
    {
        // Null or blank input is not Mobile Money.
        if (string.IsNullOrWhiteSpace(mode))
            return false;
        string trimmed = mode.Trim();
        // The prefix test accepts forms such as "Mobile Money (Wave)". The four operator names
        // must match exactly after trimming, ignoring case: "  wave " is accepted and "Wave
        // Business" is not.
        return trimmed.StartsWith("Mobile Money", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Wave", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Orange Money", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("MTN MoMo", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Moov Money", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extrait l'opérateur d'un mode « Mobile Money (Opérateur) » ou d'un nom d'opérateur
    /// connu ; null si aucun opérateur n'est précisé.
    /// </summary>
    public static string? ExtractMobileMoneyOperator(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
            return null;
        string trimmed = mode.Trim();
        // Uses the first "(" and the last ")". At least one character must sit between them:
        // "Mobile Money ( Orange )" gives "Orange", while "Mobile Money ()" skips this branch.
        int open = trimmed.IndexOf('(');
        int close = trimmed.LastIndexOf(')');
        if (open >= 0 && close > open + 1)
        {
            string inner = trimmed.Substring(open + 1, close - open - 1).Trim();
            if (!string.IsNullOrWhiteSpace(inner))
                return inner;
        }
        // A bare "Mobile Money" names no operator.
        if (trimmed.Equals("Mobile Money", StringComparison.OrdinalIgnoreCase))
            return null;
        if (trimmed.Equals("Wave", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Orange Money", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("MTN MoMo", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Moov Money", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        // Any other text, such as "Cash", yields null.
        return null;
    }

    /// <summary>
    /// Recherche le compte de trésorerie Mobile Money actif correspondant à l'opérateur :
    /// libellé exact, puis préfixe, puis contenu.
    /// </summary>
    public static Account? MatchTreasuryAccountByOperator(IEnumerable<Account> accounts, string? operatorOrMode)
    {
        // When no operator is extracted, the raw trimmed input is used, so an unlisted name such
        // as "Flooz" still reaches the alias table. An empty result or a bare "mobile money"
        // returns null.
        string? operatorName = ExtractMobileMoneyOperator(operatorOrMode) ?? operatorOrMode?.Trim();
        string normalized = ProductCategory.Normalize(operatorName);
        if (normalized.Length == 0 || normalized == "mobile money")
            return null;

        // Candidates are active accounts of type "MobileMoney", excluding account number 521. They
        // are sorted by Numero with ordinal comparison, so on ties the lowest string wins ("5211"
        // before "522").
        var candidates = accounts
            .Where(a => a.Actif && a.Type == "MobileMoney" && a.Numero != "521")
            .OrderBy(a => a.Numero, StringComparer.Ordinal)
            .ToList();
        if (candidates.Count == 0)
            return null;

        // Known spellings expand to alias lists tried in order, so "orange" also tries "orange
        // money" and "om". An unknown name is its own single alias.
        string[] aliases = normalized switch
        {
            "wave" => new[] { "wave" },
            "orange money" or "orange" => new[] { "orange money", "orange", "om" },
            "momo" or "mtn momo" or "mtn" or "mtn mobile money" => new[] { "mtn momo", "mtn", "momo" },
            "moov" or "moov money" or "flooz" => new[] { "moov money", "moov", "flooz" },
            _ => new[] { normalized }
        };

        // There are three passes, and each pass tries every alias before the next pass starts. An
        // exact match on any alias therefore beats a prefix match on the first alias.
        foreach (var alias in aliases)
        {
            var match = candidates.FirstOrDefault(a => ProductCategory.Normalize(a.Libelle) == alias);
            if (match != null)
                return match;
        }

        foreach (var alias in aliases)
        {
            var match = candidates.FirstOrDefault(a =>
            {
                string label = ProductCategory.Normalize(a.Libelle);
                // The prefix must be followed by a space, "-" or "/". "orange" matches "orange
                // money ci" but not "orangerie".
                return label.StartsWith(alias + " ", StringComparison.Ordinal)
                    || label.StartsWith(alias + "-", StringComparison.Ordinal)
                    || label.StartsWith(alias + "/", StringComparison.Ordinal);
            });
            if (match != null)
                return match;
        }

        foreach (var alias in aliases)
        {
            var match = candidates.FirstOrDefault(a =>
            {
                string label = ProductCategory.Normalize(a.Libelle);
                // Aliases of two characters or fewer must match a whole token, so "om" matches
                // "compte om" but not the substring "om" inside "compte wave". Longer aliases
                // match anywhere in the label.
                if (alias.Length <= 2)
                    return label.Split(new[] { ' ', '-', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                        .Contains(alias, StringComparer.Ordinal);
                return label.Contains(alias, StringComparison.Ordinal);
            });
            if (match != null)
                return match;
        }

        // No pass found a label for any alias.
        return null;
    }

    #endregion
}
