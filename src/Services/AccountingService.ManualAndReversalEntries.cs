/*
 * Posts manual double-entry journal entries and their reversals, sums per-account debits and
 * credits before a date with raw SQL, and totals class 6 and class 7 balances month by month for
 * dashboard charts. Methods that take an optional AppDbContext use it when given, and otherwise
 * create their own and dispose it in a finally block, so a caller can share one context and its
 * transaction. Both writers follow the same order: check the input, check the date lock and the
 * fiscal year, number the entry, build the lines, validate the balance, save, request a cloud
 * snapshot refresh, then log. The SQL sums work in integer cents and are turned back into decimals
 * by dividing by 100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Service comptable central : génération d'écritures, organisation et équilibre des documents comptables.
    /// 
    /// ⚙️  CHARTE COMPTABLE INTERNE (Plan Comptable Général OHADA adapté ONG) :
    ///     On travaille en centimes entiers (long) pour garantir l'équilibre exact des débits et crédits
    ///     au centime près, sans aucune erreur de virgule flottante.
    /// </summary>
    public static partial class AccountingService
    {
        // ============================================
        // SAISIE MANUELLE ET CONTRE-PASSATION D'ÉCRITURES
        // ============================================

        /// <summary>
        /// Crée une écriture comptable manuelle (journaux BQ, MM, OD) en partie double,
        /// après contrôle d'équilibre, de date non verrouillée et des droits de l'utilisateur.
        /// Les journaux de rattachement automatique (VEN, ACH, CAI, PAI...) sont réservés
        /// au moteur de rattachement : toute tentative d'écriture manuelle y est refusée.
        /// </summary>
        public static async Task<JournalEntry> CreateManualEntryAsync(
            DateTime date,
            string journalCode,
            string piece,
            string libelle,
            List<(int accountId, string? tiersType, int? tiersId, string? tiersNom, string libelleLigne, decimal debit, decimal credit)> linesInput,
            int userId,
            AppDbContext? existingDb = null)
        {
            // The journal code is checked against JournalCodes.ManualAllowed before any database
            // access, so a refused journal never opens a context.
            if (!JournalCodes.ManualAllowed.Contains(journalCode))
                throw new InvalidOperationException(
                    $"Le journal {journalCode} est réservé aux écritures automatiques. Saisie manuelle autorisée sur BQ, MM et OD uniquement.");
            if (string.IsNullOrWhiteSpace(libelle))
                throw new System.ArgumentException("Le libellé de l'écriture est obligatoire.");
            // One line can never make a double entry, so two lines is the minimum before the
            // balance check further down.
            if (linesInput.Count < 2)
                throw new InvalidOperationException("Une écriture comptable doit comporter au moins 2 lignes.");

            // disposeDb records whether this method created the context. A context supplied by the
            // caller is left open so the caller can keep using it and its transaction.
            bool disposeDb = false;
            AppDbContext db = existingDb ?? new AppDbContext();
            if (existingDb is null) disposeDb = true;

            try
            {
                // The user row is read without tracking because it is only used for the rights
                // check below.
                var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
                // An unknown or inactive user, or one without the manual-posting right, is refused.
                if (user is null || !user.Actif || !user.CanPostManualEntries)
                    throw new UnauthorizedAccessException("Seuls un administrateur ou un comptable peuvent saisir une écriture comptable manuelle.");

                // The date lock and the fiscal year are both checked on the entry date. The fiscal
                // year found here drives numbering and is stored on the entry.
                AssertDateNotLocked(date, db);
                var fy = await EnsureOpenFiscalYearAsync(date, db);
                var accCace = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == "571");

                // The number comes from the fiscal year and the calendar year of the entry date.
                // It also becomes the piece reference when the given piece is blank.
                string num = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, date.Year);

                var entry = new JournalEntry
                {
                    Numero = num,
                    Date = date,
                    JournalCode = journalCode,
                    Piece = string.IsNullOrWhiteSpace(piece) ? num : piece.Trim(),
                    Libelle = libelle.Trim(),
                    FiscalYearId = fy.Id,
                    Source = "Manuelle",
                    CreeParUserId = userId,
                    DateCreation = DateTime.Now
                };

                // Each account is loaded by id, one line at a time. A failing line aborts the
                // whole entry before anything is added to the context.
                foreach (var item in linesInput)
                {
                    var acc = await db.Accounts.FindAsync(item.accountId);
                    if (acc == null) throw new InvalidOperationException($"Compte #{item.accountId} introuvable.");
                    // Only the exact account number 571 is refused: this is an equality test, not
                    // the prefix test used just below.
                    if (acc.Numero == "571")
                        throw new InvalidOperationException("Le compte 571 Caisse est interdit en saisie manuelle. Utilisez la page Caisse.");

                    // Accounts whose number starts with 411 or 401 need at least one of tiers
                    // type, tiers name or tiers id. For example, an account 4011 with only a tiers
                    // name passes.
                    if ((acc.Numero.StartsWith("411") || acc.Numero.StartsWith("401")) &&
                        string.IsNullOrWhiteSpace(item.tiersType) && string.IsNullOrWhiteSpace(item.tiersNom) && !item.tiersId.HasValue)
                        throw new InvalidOperationException($"L'indication d'un tiers est obligatoire pour le compte {acc.Numero}.");

                    // A blank line label falls back to the trimmed entry label. Math.Round on a
                    // decimal rounds to a whole number with midpoint-to-even rounding: 10.5 gives
                    // 10, 11.5 gives 12 and 10.6 gives 11.
                    entry.Lines.Add(new JournalLine
                    {
                        AccountId = acc.Id,
                        TiersType = item.tiersType,
                        TiersId = item.tiersId,
                        TiersNom = item.tiersNom,
                        Libelle = string.IsNullOrWhiteSpace(item.libelleLigne) ? libelle.Trim() : item.libelleLigne.Trim(),
                        Debit = Math.Round(item.debit),
                        Credit = Math.Round(item.credit)
                    });
                }

                // Balance is validated on the fully built entry, after rounding and before the
                // entry is added to the context.
                ValidateEntryBalance(entry);

                db.JournalEntries.Add(entry);
                // A single save inserts the entry together with the lines attached through its
                // Lines collection.
                await db.SaveChangesAsync();
                // The refresh request is only reached after the save has returned without
                // throwing.
                CloudSync.RequestSnapshotRefresh(
                    new[] { "dashboard", "treasury" },
                    new[] { "income_statement_monthly", "trial_balance_monthly", "expenses_by_nature" },
                    false);

                LoggerService.Log("COMPTA", $"Création manuelle de l'écriture {entry.Numero} ({entry.JournalCode} — {entry.FormattedTotal}) par #{userId}.");
                return entry;
            }
            finally
            {
                // Only a context this method created is disposed here.
                if (disposeDb) await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Crée une écriture manuelle (BQ/MM/OD) en partie double à partir des objets de saisie du formulaire.
        /// Gère automatiquement l'année d'exercice et le verrouillage de date.
        /// </summary>
        public static async Task<JournalEntry> CreateManualEntryAsync(
            DateTime date, string journalCode, string piece, string libelle,
            List<ManualJournalLineInput> linesInput, int? userId = null, AppDbContext? existingDb = null)
        {
            // Each form line is mapped by position onto the tuple of the main overload: account,
            // tiers type, tiers id, tiers name, label, debit, credit.
            var translated = linesInput.Select(l =>
                (l.AccountId, l.TiersType, l.TiersId, l.TiersNom, l.Libelle, l.Debit, l.Credit)).ToList();

            // A null userId becomes user 1, so that user's Actif and CanPostManualEntries flags
            // decide whether the entry is accepted.
            return await CreateManualEntryAsync(date, journalCode, piece, libelle, translated, userId ?? 1, existingDb);
        }

        /// <summary>
        /// Contre-passe une écriture comptable en générant l'écriture symétrique inverse.
        /// Seul un administrateur ou un comptable peut lancer une contre-passation.
        /// </summary>
        public static async Task<JournalEntry> ReverseEntryAsync(int entryId, DateTime reversalDate, int? userId = 1, string motif = "Contre-passation")
        {
            // Rights are checked on a short-lived context of their own, which is disposed before
            // the reversal starts. The core overload below performs no rights check itself.
            await using (var checkDb = new AppDbContext())
            {
                // The role is compared as an exact string. An unknown user yields null and is
                // refused like any other role.
                var roleStr = await checkDb.Users.AsNoTracking().Where(u => u.Id == (userId ?? 1)).Select(u => u.Role).FirstOrDefaultAsync();
                if (roleStr != "Administrateur" && roleStr != "Comptable")
                    throw new UnauthorizedAccessException("Seuls un administrateur ou un comptable peuvent contre-passer une écriture.");
            }

            // Passing motif before userId selects the core overload, with the same fallback to
            // user 1.
            return await ReverseEntryAsync(entryId, reversalDate, motif, userId ?? 1);
        }

        /// <summary>
        /// Contre-passe une écriture comptable en générant l'écriture symétrique inverse
        /// et marque l'écriture d'origine comme contre-passée, dans une même transaction.
        /// </summary>
        public static async Task<JournalEntry> ReverseEntryAsync(
            int entryId,
            DateTime reversalDate,
            string motif,
            int userId,
            AppDbContext? db = null)
        {
            // When no context is given, one is created here and disposed in the finally block. A
            // caller's context is left open.
            var localDb = db ?? new AppDbContext();
            try
            {
                // Lines are loaded together with the entry because the reversal mirrors each of
                // them.
                var original = await localDb.JournalEntries.Include(e => e.Lines).FirstOrDefaultAsync(e => e.Id == entryId);
                if (original == null) throw new InvalidOperationException("Écriture introuvable.");
                // An entry that is already reversed carries the id of its reversal, so reversing
                // it a second time is refused.
                if (original.EstContrePassee) throw new InvalidOperationException($"Cette écriture a déjà été contre-passée par l'écriture #{original.ContrePasseeParId}.");
                if (original.SourceType == "GoLive") throw new InvalidOperationException("L'écriture d'ouverture de la mise en service est définitive : elle ne peut pas être contre-passée.");

                // The lock and fiscal-year checks apply to the reversal date only. The original's
                // own date is not checked here.
                AssertDateNotLocked(reversalDate, localDb);
                var fy = await EnsureOpenFiscalYearAsync(reversalDate, localDb);

                string newNum = AppDbContext.GetNextJournalEntryNumber(localDb, fy.Id, reversalDate.Year);

                // The reversal keeps the original's journal and piece, and links back through
                // ContrePasseDeId. Its label reads "Contre-passation de <numéro> : <libellé>",
                // followed by " (motif)" only when motif is not blank.
                var reversal = new JournalEntry
                {
                    Numero = newNum,
                    Date = reversalDate,
                    JournalCode = original.JournalCode,
                    Piece = original.Piece,
                    Libelle = "Contre-passation de " + original.Numero + " : " + original.Libelle + (!string.IsNullOrWhiteSpace(motif) ? " (" + motif + ")" : ""),
                    FiscalYearId = fy.Id,
                    Source = "ContrePassation",
                    ContrePasseDeId = original.Id,
                    CreeParUserId = userId,
                    DateCreation = DateTime.Now
                };

                // Debit and credit are swapped on every line, keeping account and tiers. A line of
                // 500 debit and 0 credit becomes 0 debit and 500 credit, so a balanced original
                // gives a balanced reversal that cancels it line by line.
                foreach (var l in original.Lines)
                {
                    reversal.Lines.Add(new JournalLine
                    {
                        AccountId = l.AccountId,
                        TiersType = l.TiersType,
                        TiersId = l.TiersId,
                        TiersNom = l.TiersNom,
                        Libelle = "Annulation " + l.Libelle,
                        Debit = l.Credit,
                        Credit = l.Debit
                    });
                }

                ValidateEntryBalance(reversal);

                // Both saves run inside one transaction, so the new reversal and the flag on the
                // original are committed together.
                await using var tx = await localDb.Database.BeginNestableTransactionAsync();
                try
                {
                    localDb.JournalEntries.Add(reversal);
                    // This first save is needed to get the generated reversal.Id before it can be
                    // stored on the original.
                    await localDb.SaveChangesAsync();

                    original.EstContrePassee = true;
                    original.ContrePasseeParId = reversal.Id;
                    await localDb.SaveChangesAsync();

                    await tx.CommitAsync();
                }
                catch
                {
                    // On any failure the transaction is rolled back and the exception is rethrown,
                    // so the snapshot refresh and log below are skipped.
                    await tx.RollbackAsync();
                    throw;
                }

                CloudSync.RequestSnapshotRefresh(
                    new[] { "dashboard", "treasury" },
                    new[] { "income_statement_monthly", "trial_balance_monthly", "expenses_by_nature" },
                    false);

                LoggerService.Log("COMPTA", $"Contre-passation de {original.Numero} par {reversal.Numero} (Motif : {motif}) par #{userId}.");
                return reversal;
            }
            finally
            {
                // db is null exactly when localDb was created at the top of this method.
                if (db is null) await localDb.DisposeAsync();
            }
        }

        // ============================================================
        // SOLDES D'OUVERTURE DU GRAND LIVRE
        // ============================================================

        /// <summary>
        /// Cumule, par compte, les débits et crédits des écritures antérieures à <paramref name="before"/>
        /// (à partir de <paramref name="minDate"/> si fournie), éventuellement filtrés par tiers.
        /// Les montants sont sommés en centimes entiers puis reconvertis.
        /// </summary>
        private static async Task<Dictionary<int, (decimal Debit, decimal Credit)>> LedgerOpeningSumsAsync(
            AppDbContext db,
            List<int> accountIds,
            DateTime before,
            string? tiersType,
            int? tiersId,
            DateTime? minDate = null)
        {
            // An empty account list returns at once, which also avoids building an empty IN ()
            // list.
            if (accountIds.Count == 0)
                return new Dictionary<int, (decimal Debit, decimal Credit)>();

            // Without minDate the lower bound is DateTime.MinValue, which selects the two
            // unbounded branches below. An empty or inverted range returns an empty dictionary.
            DateTime from = minDate ?? DateTime.MinValue;
            if (from >= before)
                return new Dictionary<int, (decimal Debit, decimal Credit)>();

            // Each line amount becomes integer cents before summing, for example 12.34 becomes
            // 1234. Sums therefore add integers, and the division by 100m at the end restores the
            // decimal.
            const string debitCents = "CAST(ROUND(CAST(l.Debit AS REAL) * 100) AS INTEGER)";
            const string creditCents = "CAST(ROUND(CAST(l.Credit AS REAL) * 100) AS INTEGER)";

            // Account ids are inlined as invariant-culture integer text to form the IN list, while
            // dates and tiers values go through parameters. The doubled braces leave {0}, {1}…
            // placeholders, which are filled from the parameter array in order.
            string ids = string.Join(", ", accountIds.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            // noTiers is true only when the type is blank and the id is absent. If only one of
            // them is given, the other is passed as DBNull, and its "IS NULL OR" clause then
            // matches every line.
            bool noTiers = string.IsNullOrWhiteSpace(tiersType) && !tiersId.HasValue;
            object tiersTypeParam = !string.IsNullOrWhiteSpace(tiersType) ? tiersType! : DBNull.Value;
            object tiersIdParam = tiersId.HasValue ? tiersId.Value : DBNull.Value;

            string sql;
            object[] parameters;

            // With a lower bound, only entries dated from `from` inclusive up to `before`
            // exclusive are summed.
            if (from > DateTime.MinValue)
            {
                if (noTiers)
                {
                    sql = $@"SELECT l.AccountId AS AccountId, SUM({debitCents}) AS D, SUM({creditCents}) AS C FROM JournalLines l JOIN JournalEntries e ON e.Id = l.EntryId
                    WHERE e.Date >= {{0}} AND e.Date < {{1}} AND l.AccountId IN ({ids})
                    GROUP BY l.AccountId";
                    parameters = new object[] { from, before };
                }
                else
                {
                    sql = $@"SELECT l.AccountId AS AccountId, SUM({debitCents}) AS D, SUM({creditCents}) AS C FROM JournalLines l JOIN JournalEntries e ON e.Id = l.EntryId
                    WHERE e.Date >= {{0}} AND e.Date < {{1}} AND l.AccountId IN ({ids}) AND ({{2}} IS NULL OR l.TiersType = {{2}}) AND ({{3}} IS NULL OR l.TiersId = {{3}})
                    GROUP BY l.AccountId";
                    parameters = new object[] { from, before, tiersTypeParam, tiersIdParam };
                }
            }
            else if (noTiers)
            {
                // With no lower bound and no tiers filter, all-time sums per account are reduced
                // by the sums of entries dated on or after `before`. For example, 1000 total minus
                // 300 later gives 700. An account whose lines are all later gets 0 instead of
                // being absent.
                sql = $@"SELECT x.AccountId AS AccountId, SUM(x.D) AS D, SUM(x.C) AS C FROM (
                SELECT l.AccountId AS AccountId, SUM({debitCents}) AS D, SUM({creditCents}) AS C FROM JournalLines l WHERE l.AccountId IN ({ids}) GROUP BY l.AccountId
                UNION ALL
                SELECT l.AccountId, -SUM({debitCents}), -SUM({creditCents}) FROM JournalEntries e CROSS JOIN JournalLines l ON l.EntryId = e.Id
                WHERE e.Date >= {{0}} AND l.AccountId IN ({ids}) GROUP BY l.AccountId) x GROUP BY x.AccountId";
                parameters = new object[] { before };
            }
            else
            {
                // With a tiers filter and no lower bound, lines are simply limited to entries
                // dated strictly before `before`.
                sql = $@"SELECT l.AccountId AS AccountId, SUM({debitCents}) AS D, SUM({creditCents}) AS C FROM JournalLines l JOIN JournalEntries e ON e.Id = l.EntryId
                WHERE e.Date < {{0}} AND l.AccountId IN ({ids}) AND ({{1}} IS NULL OR l.TiersType = {{1}}) AND ({{2}} IS NULL OR l.TiersId = {{2}})
                GROUP BY l.AccountId";
                parameters = new object[] { before, tiersTypeParam, tiersIdParam };
            }

            // An account with no matching line has no row, so it has no key in the returned
            // dictionary.
            var rows = await db.Database.SqlQueryRaw<LedgerSumRow>(sql, parameters).ToListAsync();
            return rows.ToDictionary(r => r.AccountId, r => (r.D / 100m, r.C / 100m));
        }

        // ============================================================
        // 📊 DONNÉES DES GRAPHIQUES (LIVECHARTS)
        // ============================================================

        /// <summary>
        /// Produits et charges par mois pour l'histogramme annuel du tableau de bord.
        /// Agrège les soldes des classes 6 et 7 mois par mois (hors écriture de clôture du résultat) :
        /// les produits sont les crédits de la classe 7 moins ses débits, les charges sont les débits
        /// de la classe 6 moins ses crédits ; un solde négatif est ramené à zéro.
        /// </summary>
        public static async Task<List<MonthlyAccountingPoint>> GetMonthlyEvolutionAsync(int fiscalYearId, AppDbContext? existingDb = null)
        {
            // ownedDb is non-null only when this method created the context, and only that context
            // is disposed.
            var ownedDb = existingDb is null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;
                // An unknown fiscal year returns an empty list rather than twelve zero months.
                if (await db.FiscalYears.FindAsync(fiscalYearId) == null)
                    return new List<MonthlyAccountingPoint>();

                // Sums are grouped by month number and class in integer cents. Entries whose
                // Source is 'Cloture' and whose Piece ends in "-RES" are excluded; COALESCE makes
                // a null Source or Piece compare as empty, so such entries stay included.
                var sums = (await db.Database.SqlQueryRaw<MonthlyClassSumRow>(
                        "SELECT CAST(strftime('%m', e.Date) AS INTEGER) AS Mois, a.Classe AS Classe, SUM(CAST(ROUND(CAST(l.Debit AS REAL) * 100) AS INTEGER)) AS D, SUM(CAST(ROUND(CAST(l.Credit AS REAL) * 100) AS INTEGER)) AS C FROM JournalEntries e JOIN JournalLines l ON l.EntryId = e.Id JOIN Accounts a ON a.Id = l.AccountId WHERE e.FiscalYearId = {0} AND a.Classe IN (6, 7) AND NOT (COALESCE(e.Source, '') = 'Cloture' AND COALESCE(e.Piece, '') LIKE '%-RES') GROUP BY 1, 2",
                        fiscalYearId).ToListAsync())
                    .Select(r => new { r.Mois, r.Classe, Debit = r.D / 100m, Credit = r.C / 100m })
                    .ToList();

                string[] moisNoms = { "Jan", "Fév", "Mar", "Avr", "Mai", "Juin", "Juil", "Août", "Sep", "Oct", "Nov", "Déc" };
                var points = new List<MonthlyAccountingPoint>();

                // Exactly twelve points are always produced, and a month without lines gets zero
                // products and zero charges.
                for (int m = 1; m <= 12; m++)
                {
                    var monthSums = sums.Where(s => s.Mois == m).ToList();
                    // Class 7 credits of 5000 and debits of 200 give products of 4800, while class
                    // 6 is taken as debits minus credits.
                    decimal produits = monthSums.Where(s => s.Classe == 7).Sum(s => s.Credit - s.Debit);
                    decimal charges = monthSums.Where(s => s.Classe == 6).Sum(s => s.Debit - s.Credit);

                    // A negative balance is clamped to zero: charges with 100 debit and 300 credit
                    // give -200, which is shown as 0.
                    points.Add(new MonthlyAccountingPoint
                    {
                        Mois = m,
                        MoisNom = moisNoms[m - 1],
                        Produits = Math.Max(0m, produits),
                        Charges = Math.Max(0m, charges)
                    });
                }

                return points;
            }
            finally
            {
                if (ownedDb is not null) await ownedDb.DisposeAsync();
            }
        }

        /// <summary>
        /// Distribution des charges de l'exercice par groupe de charges, utilisée pour les
        /// camemberts et barres de répartition du tableau de bord.
        /// </summary>
        public static Task<List<ExpenseGroupDistribution>> GetExpenseGroupDistributionAsync(DateTime startDate, DateTime endDate)
        {
            // The date range is passed unchanged with null as the third argument, and that task is
            // returned directly without awaiting it.
            return AccountingService.GetExpensesDistributionAsync(startDate, endDate, null);
        }
    }
}
