/*
 * Wraps VAT liquidation, year-end pre-checks, closing inventory, closing-entry preview and
 * fiscal-year closing as public entry points on the shared accounting service, mostly by
 * delegating to calculation methods on the same partial class. Each method that writes takes an
 * optional database context, creates its own when none is given, and disposes only a context it
 * created, so callers can chain these calls inside one unit of work. The closing flow runs in this
 * order: pre-checks flag VAT months with movements but no active liquidation, catch-up liquidates
 * them, a preview computes the closing lines, and CloseFiscalYearAsync posts those lines, marks
 * the year closed, opens or reuses the next year, carries balances forward and moves the lock
 * date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        #region 5. TVA collectée/déductible detail

        /// <summary>Synthèse TVA de la période (calcul : <see cref="GetVatPeriodSummaryAsync"/>).</summary>
        public static Task<VatPeriodSummary> GetVatSummaryAsync(DateTime startDate, DateTime endDate, AppDbContext? existingDb = null, bool includeDetails = true)
            => GetVatPeriodSummaryAsync(startDate, endDate, includeDetails, existingDb);

        #endregion

        /// <summary>
        /// Only delegates to LiquidateVatAsync with the same arguments, so both names post the same
        /// monthly liquidation entry.
        /// </summary>
        public static Task<JournalEntry> PostVatLiquidationAsync(int year, int month, int userId, AppDbContext? existingDb = null)
        {
            return LiquidateVatAsync(year, month, userId, existingDb);
        }

        /// <summary>Liquidation mensuelle de la TVA (écriture : <see cref="ComptabiliserLiquidationTvaAsync"/>).</summary>
        public static Task<JournalEntry> LiquidateVatAsync(int year, int month, int userId, AppDbContext? existingDb = null)
            => ComptabiliserLiquidationTvaAsync(year, month, userId, existingDb);

        /// <summary>
        /// Replaces a month's VAT liquidation: the active entry for that year and month is
        /// reversed, then the month is liquidated again against the same context, so the new entry
        /// reflects the movements as they are now.
        /// </summary>
        public static async Task<JournalEntry> ReverseAndReliquidateVatAsync(int year, int month, int userId, AppDbContext? existingDb = null)
        {
            // The context is disposed in the finally block only when it was created here; a
            // caller-supplied context stays open for the caller.
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                // The reversal and the new liquidation share this transaction and context; an
                // exception in either rolls both back before it is rethrown, so the month is never
                // left reversed with no replacement.
                using var tx = await db.Database.BeginNestableTransactionAsync();
                try
                {
                    // Find the active VAT liquidation entry for this month
                    var existingLiq = await db.JournalEntries
                        .Where(e => e.Source == "LiquidationTva" && !e.EstContrePassee && e.Date.Year == year && e.Date.Month == month)
                        .FirstOrDefaultAsync();

                    // Only the first non-reversed entry with source "LiquidationTva" dated in that
                    // month is reversed, using its own date as the reversal date; when none exists
                    // the month is simply liquidated.
                    if (existingLiq != null)
                    {
                        // Reverse it
                        await ReverseEntryAsync(existingLiq.Id, existingLiq.Date, "Obsolescence liquidation TVA", userId, db);
                    }

                    // Re-liquidate this month
                    var newLiq = await LiquidateVatAsync(year, month, userId, db);

                    // Commit comes after LiquidateVatAsync returns, so the new entry is written
                    // under the same transaction as the reversal.
                    await tx.CommitAsync();
                    return newLiq;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }

        /// <summary>Paiement de la TVA due (écriture : <see cref="RecordTvaPaymentAsync"/>).</summary>
        public static Task<JournalEntry> RecordVatPaymentAsync(DateTime date, decimal montant, int treasuryAccountId, string reference, int userId, AppDbContext? existingDb = null)
            => RecordTvaPaymentAsync(userId, date, treasuryAccountId, montant, reference, existingDb);

        #region 9. Clôture annuelle - pré-contrôles (Étape 5.2)

        /// <summary>
        /// Liquide la TVA des mois de l'exercice signalés sans liquidation par les contrôles de
        /// clôture (<see cref="GetClosingPreChecksAsync"/>).
        /// </summary>
        public static async Task CatchupMissingVatLiquidationsAsync(int fiscalYearId)
        {
            // The pre-checks run with their own context, and each month's liquidation below is
            // called without a context, so nothing here groups the catch-up months in one
            // transaction; the loop stops at the first month whose liquidation throws, leaving
            // earlier months as they were posted.
            var preCheck = await GetClosingPreChecksAsync(fiscalYearId);
            // With no signed-in user the liquidations are attributed to user id 1.
            int userId = CurrentSession.CurrentUser?.Id ?? 1;
            foreach (var (year, month) in preCheck.MissingVatMonths)
                await LiquidateVatAsync(year, month, userId);
        }

        /// <summary>
        /// Contrôles bloquants effectués avant d'autoriser la clôture d'un exercice :
        /// cohérence comptable, écritures en attente, ventes en brouillon et
        /// absence de liquidation de TVA sur une période mensuelle.
        /// </summary>
        public static async Task<ClosingPreCheckResult> GetClosingPreChecksAsync(int fiscalYearId, AppDbContext? existingDb = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                // An unknown fiscal year id throws before any check runs, so callers get an
                // exception rather than an empty result.
                var fy = await db.FiscalYears.FindAsync(fiscalYearId);
                if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");

                var result = new ClosingPreCheckResult();

                // 1. Cohérence comptable globale
                var consistency = await CheckConsistencyAsync(fy.DateDebut, fy.DateFin, db);
                // A failed consistency audit only marks this item not OK; unlike the three checks
                // below it adds no entry to Warnings.
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Contrôles de cohérence comptable",
                    Description = "Tous les audits de conciliation doivent être conformes.",
                    IsOk = consistency.GlobalConforme,
                    Details = consistency.GlobalConforme ? "Tous les contrôles sont au vert ✓" : "Des écarts de conciliation ont été détectés."
                });

                // 2. Écritures en attente de reclassement
                var reclassifyQuery = db.JournalEntries.Where(e => e.FiscalYearId == fy.Id && e.AReclasser && !e.EstContrePassee);
                // Counts only non-reversed entries of this fiscal year still flagged for
                // reclassification; the count is exposed both as ReclassifyCount and in the item
                // text.
                int reclassify = await reclassifyQuery.CountAsync();
                result.ReclassifyCount = reclassify;
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Écritures à reclasser (Comptes d'attente)",
                    Description = "Aucune écriture d'attente ne doit subsister avant la clôture.",
                    IsOk = reclassify == 0,
                    Details = reclassify == 0 ? "Aucune écriture en attente ✓" : $"{reclassify} écriture(s) en attente de reclassement."
                });

                // 3. Ventes en brouillon sur l'exercice
                // Aligner sur les limites exactes de l'exercice comptable (début à minuit, fin juste avant minuit)
                var fyStart = fy.DateDebut.Date;
                // The end bound becomes the last tick of the year's final day, so sales timed at
                // any hour of that day are included; DateDebut is cut to midnight for the same
                // reason.
                var fyEnd = fy.DateFin.Date.AddDays(1).AddTicks(-1);
                // Draft sales are selected by sale date rather than by fiscal year id, with an
                // inclusive range on both ends.
                var draftSalesQuery = db.Sales.Where(s => s.DateVente >= fyStart && s.DateVente <= fyEnd && s.Statut == "Brouillon");
                int draftSales = await draftSalesQuery.CountAsync();
                result.DraftSalesCount = draftSales;
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Ventes en attente (Brouillons)",
                    Description = "Toutes les ventes de la période doivent être validées ou annulées.",
                    IsOk = draftSales == 0,
                    Details = draftSales == 0 ? "Aucun brouillon de vente ✓" : $"{draftSales} vente(s) en brouillon à valider ou supprimer."
                });

                // 4. Liquidation de TVA mensuelle manquante
                var missingMonths = new List<(int Year, int Month)>();
                // Both bounds are set to the first day of their month, so a year starting or
                // ending mid-month still checks its first and last calendar months; a year from
                // month 7 to month 6 of the next year gives 12 iterations.
                var curMonth = new DateTime(fy.DateDebut.Year, fy.DateDebut.Month, 1);
                var endMonth = new DateTime(fy.DateFin.Year, fy.DateFin.Month, 1);

                while (curMonth <= endMonth)
                {
                    var monthStart = curMonth;
                    // The month end is the last tick of the month's last day, from DaysInMonth, so
                    // movements at any time on that day fall inside the month.
                    var monthEnd = new DateTime(curMonth.Year, curMonth.Month, DateTime.DaysInMonth(curMonth.Year, curMonth.Month)).AddDays(1).AddTicks(-1);

                    // Check if month has TVA movements
                    var linesWithVat = db.JournalLines
                        .Include(l => l.Entry)
                        .Include(l => l.Account)
                        .Where(l => l.Entry != null
                                 && l.Entry.Date >= monthStart
                                 && l.Entry.Date <= monthEnd
                                 && !l.Entry.EstContrePassee
                                 && l.Entry.ContrePasseDeId == null
                                 && l.Entry.Source != "LiquidationTva"
                                 && l.Account != null
                                 && (l.Account.Numero == "4431" || l.Account.Numero == "4452"));

                    // A month is examined only when it has lines on accounts 4431 or 4452 in
                    // entries that are neither reversed, nor reversals themselves, nor
                    // liquidations; a month with no such movement is never reported as missing,
                    // even with no liquidation.
                    if (await linesWithVat.AnyAsync())
                    {
                        // Any non-reversed liquidation dated in the month satisfies the check,
                        // whatever its amounts.
                        var hasLiquidation = await db.JournalEntries
                            .AnyAsync(e => e.Source == "LiquidationTva" && !e.EstContrePassee && e.Date.Year == curMonth.Year && e.Date.Month == curMonth.Month);

                        if (!hasLiquidation)
                        {
                            // Months are added in calendar order, which is the order the catch-up
                            // method liquidates them in.
                            missingMonths.Add((curMonth.Year, curMonth.Month));
                        }
                    }
                    curMonth = curMonth.AddMonths(1);
                }

                // The count and the list are both set, so callers can show the number without
                // walking the list.
                result.MissingVatLiquidationsCount = missingMonths.Count;
                result.MissingVatMonths = missingMonths;
                // The detail text names at most the first three missing months as MM/yyyy followed
                // by the total count.
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Liquidations mensuelles de TVA",
                    Description = "Chaque mois de l'exercice doit faire l'objet d'une liquidation de TVA.",
                    IsOk = missingMonths.Count == 0,
                    Details = missingMonths.Count > 0
                        ? $"{missingMonths.Count} liquidation(s) de TVA manquante(s) (ex: {string.Join(", ", missingMonths.Take(3).Select(m => $"{m.Month:D2}/{m.Year}"))})."
                        : "Toutes les liquidations de TVA sont enregistrées ✓"
                });

                // Warnings
                if (reclassify > 0) result.Warnings.Add($"{reclassify} écriture(s) en compte d'attente restent à reclasser.");
                // Warnings repeat the three failing counted checks in short form for display.
                if (draftSales > 0) result.Warnings.Add($"{draftSales} vente(s) sont encore au statut Brouillon.");
                if (missingMonths.Count > 0) result.Warnings.Add($"{missingMonths.Count} liquidation(s) de TVA manquante(s) sur l'exercice.");

                return result;
            }
            finally
            {
                // Disposal runs even when the fiscal year lookup throws, but only for a context
                // created here.
                if (dispose) await db.DisposeAsync();
            }
        }

        #endregion

        #region 10. Inventaire de clôture - confrontation des stocks (Étape 5.3)

        /// <summary>Inventaire de clôture à la date de valeur (calcul : <see cref="CalculateClosingInventoryAsync"/>).</summary>
        public static Task<ClosingInventoryResult> GetClosingInventoryAsync(AppDbContext? existingDb = null, DateTime? valueDate = null)
            => CalculateClosingInventoryAsync(valueDate, existingDb);

        #endregion

        #region 11. Aperçu des écritures de clôture (Étape 5.4)



        /// <summary>
        /// Returns true only for a positive variation with one of the three listed motif codes.
        /// Example: +5 with "Autre" returns true, +5 with any other code returns false, and every
        /// negative or zero variation returns false.
        /// </summary>
        private static bool ChangesAverageCost(ClosingMovement m)
        {
            // Conforme VSC/VSM et CGI Togo (applicable dès 1er janvier 2026) : seuls les mouvements
            // d'entrée (réception fournisseur, stock initial ou ajustement d'inventaire positif)
            // modifient le PMP. La sortie (vente, perte) ne le modifie PAS — elle décrémente
            // simplement le stock à sa valeur unitaire courante.
            return m.Variation > 0m && (m.MotifCode == "Reception" || m.MotifCode == "StockInitial" || m.MotifCode == "Autre");
        }

        /// <summary>
        /// Recalcule le PMP à l'instant <paramref name="cutoff"/> en rejouant uniquement les
        /// mouvements d'entrée postérieurs à la date de clôture, dans l'ordre anté-chronologique
        /// (le plus récent d'abord). Conforme VSC : on ne remonte pas plus loin que nécessaire ;
        /// la boucle s'arrête dès qu'elle trouve l'entrée antérieure la plus récente à la
        /// date de clôture.
        /// </summary>
        private static async Task<(decimal PumpAt, bool Invalidated)> PumpAtAsync(AppDbContext db, int productId, int? variantId,
            DateTime cutoff, decimal currentPump, List<ClosingMovement> later)
        {
            // The starting value is the number of stock movement rows for the product, and for the
            // exact variant or for no variant, dated at or before the cutoff; if that query throws
            // it starts at zero.
            decimal stockLater = 0m;
            try
            {
                var stockQuery = db.StockMovements.Where(m => m.DateMouvement <= cutoff && m.ProductId == productId);
                if (variantId != null) stockQuery = stockQuery.Where(m => m.VariantId == variantId.Value);
                else stockQuery = stockQuery.Where(m => m.VariantId == null);
                stockLater = await stockQuery.CountAsync();
            }
            catch { stockLater = 0m; }

            // Without a qualifying entry or an early stop, the current average cost is returned
            // unchanged.
            decimal workingPump = currentPump;
            bool invalidated = false;

            // The list is walked from its last element toward its first, and each step updates
            // stockLater before the next.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                var m = later[i];

                // Sortie alors que le stock est déjà nul (hors période) : le PMP n'est
                // plus fiable ; on bascule sur le coût moyen de la période uniquement.
                if (stockLater <= 0m && m.Variation < 0m)
                {
                    // Reached when an outflow is met while the running value is already zero or
                    // below; the returned cost is then whatever workingPump held, still the
                    // current cost at this point.
                    invalidated = true;
                    break;
                }

                if (!ChangesAverageCost(m))
                {
                    // A movement that does not change the average cost is undone on the running
                    // value: an outflow of -3 adds 3, an inflow of 2 on another motif subtracts 2.
                    stockLater -= m.Variation;
                    continue;
                }

                // Entrée antérieure à la clôture → c'est le PMP actif à la date de clôture.
                var net = stockLater - m.Variation;
                // A zero or negative remainder would give a weight of zero or less to the earlier
                // cost, so the loop stops without blending.
                if (net <= 0m)
                {
                    invalidated = true;
                    break;
                }

                // Weighted blend of the earlier cost and the entry's PumpApres. Example:
                // stockLater 10, Variation 4, PumpApres 1200, workingPump 1000 gives net 6 and
                // (6×1000 + 4×1200) / 10 = 1080.
                workingPump = ((net * workingPump) + (m.Variation * m.PumpApres)) / stockLater;
                invalidated = true;
                break;
            }

            // Every break path sets Invalidated to true; it stays false only when the whole list
            // is walked with no qualifying entry and no early stop.
            return (workingPump, invalidated);
        }

        /// <summary>Aperçu des écritures de clôture (calcul : <see cref="GetClosingEntriesPreviewAsync"/>).</summary>
        public static Task<ClosingEntriesPreview> PreviewClosingEntriesAsync(int fiscalYearId, decimal finalStockValue, AppDbContext? existingDb = null)
            => GetClosingEntriesPreviewAsync(fiscalYearId, finalStockValue, existingDb);

        #endregion

        /// <summary>
        /// Closes a fiscal year for good: the order of steps is permission and state checks, a
        /// named backup, the preview, then one transaction that posts the closing entries, marks
        /// the year closed, opens the next year, posts carried-forward balances and moves the lock
        /// date.
        /// </summary>
        public static async Task CloseFiscalYearAsync(int fiscalYearId, decimal finalStockValue, string motifAjustementStock, int userId, AppDbContext? existingDb = null, bool demonstrationFormation = false)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                // The user is loaded from the database rather than from the session, so the
                // CanCloseFiscalYear flag is read as stored.
                var user = await db.Users.FindAsync(userId);
                if (user == null || !user.CanCloseFiscalYear)
                    throw new UnauthorizedAccessException("Seul un administrateur peut clôturer un exercice comptable.");

                var fy = await db.FiscalYears.FindAsync(fiscalYearId);
                if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");
                if (fy.Statut == "Cloture") throw new InvalidOperationException("Cet exercice est déjà clôturé.");

                // The end-date rule is waived only when the caller asks for a demonstration and
                // the application runs in training mode; either alone is not enough.
                bool modeFormation = demonstrationFormation && AppEnvironment.IsFormation;
                // A year can be closed from the day after its end date onward, since an end date
                // equal to today is still rejected.
                if (fy.DateFin.Date >= DateTime.Today.Date && !modeFormation)
                    throw new InvalidOperationException("Un exercice ne peut être clôturé que lorsque sa date de fin est passée.");

                // Sauvegarde préalable obligatoire
                var backupName = $"avant-cloture-{fy.DateDebut.Year}";
                // A missing file during backup is ignored and closing goes on without a backup;
                // any other backup failure is logged and stops the closing before anything is
                // written.
                try
                {
                    await BackupService.CreateNamedBackupAsync(backupName, db);
                }
                catch (System.IO.FileNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "AccountingService.CloseFiscalYearAsync - sauvegarde préalable");
                    throw new InvalidOperationException("La sauvegarde préalable à la clôture a échoué : " + ex.Message + ". La clôture a été annulée.", ex);
                }

                // The preview is computed before the transaction starts, on the same context, and
                // its line lists are posted as they are below.
                var preview = await PreviewClosingEntriesAsync(fiscalYearId, finalStockValue, db);

                using var tx = await db.Database.BeginNestableTransactionAsync();
                try
                {
                    // All closing entries are dated on the year's last day, with the time part
                    // dropped.
                    var closingDate = fy.DateFin.Date;

                    // Builds one balanced OD entry from preview rows; FirstAsync throws when a
                    // row's account number does not exist, which rolls back the whole closing.
                    async Task AddClosingEntryAsync(string piece, string libelle, List<ClosingPreviewEntryRow> rows)
                    {
                        var entry = new JournalEntry
                        {
                            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, closingDate.Year),
                            Date = closingDate,
                            JournalCode = "OD",
                            Piece = piece,
                            Libelle = libelle,
                            FiscalYearId = fy.Id,
                            Source = "Cloture",
                            CreeParUserId = userId,
                            DateCreation = DateTime.Now
                        };

                        foreach (var row in rows)
                        {
                            var account = await db.Accounts.FirstAsync(a => a.Numero == row.AccountNumero);
                            entry.Lines.Add(new JournalLine { AccountId = account.Id, Libelle = entry.Libelle, Debit = row.Debit, Credit = row.Credit });
                        }

                        // Checked before the entry is added to the context, so an unbalanced
                        // preview aborts the closing inside the transaction.
                        ValidateEntryBalance(entry);
                        db.JournalEntries.Add(entry);
                    }

                    // Each of the three closing entries is posted only when it has something to
                    // carry: a positive opening stock to cancel, a positive final stock, and at
                    // least two result lines.
                    if (preview.StockInitialAnnule > 0)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-STK-INI", $"Clôture {closingDate.Year} : Annulation stock initial", preview.LinesStockInitial);

                    if (finalStockValue > 0)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-STK-FIN", $"Clôture {closingDate.Year} : Constatation stock final au coût", preview.LinesStockFinal);

                    if (preview.LinesDeterminationResultat.Count >= 2)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-RES", $"Clôture {closingDate.Year} : Détermination du résultat net de l'exercice", preview.LinesDeterminationResultat);

                    // Closing data is stored on the year itself, including the preview's net
                    // result and the stock value given by the caller.
                    fy.Statut = "Cloture";
                    fy.DateCloture = DateTime.Now;
                    fy.ClotureParUserId = userId;
                    fy.StockFinalCloture = finalStockValue;
                    fy.ResultatCloture = preview.ResultatNet;
                    fy.MotifAjustementStock = motifAjustementStock;

                    // Exercice suivant (créé s'il n'existe pas)
                    var nextStart = fy.DateFin.Date.AddDays(1);
                    // The next year runs one year from the day after this year's end, ending the
                    // day before; an existing year that covers that start date is reused instead.
                    var nextEnd = nextStart.AddYears(1).AddDays(-1);
                    var nextFy = await db.FiscalYears.FirstOrDefaultAsync(f => f.DateDebut <= nextStart && f.DateFin >= nextStart);
                    if (nextFy == null)
                    {
                        nextFy = new FiscalYear
                        {
                            Libelle = $"Exercice {nextStart.Year}",
                            DateDebut = nextStart,
                            DateFin = nextEnd,
                            Statut = "Ouvert"
                        };
                        db.FiscalYears.Add(nextFy);
                        // Saved here so the new year gets its id before the carry-forward entry
                        // refers to it; the save is still inside the transaction and is rolled
                        // back on failure.
                        await db.SaveChangesAsync();
                    }

                    // À-nouveaux sur l'exercice suivant
                    if (preview.LinesANouveaux.Count >= 2)
                    {
                        // The carry-forward entry is dated on the next year's first day in the AN
                        // journal and is posted only when the preview has at least two rows.
                        var entryAn = new JournalEntry
                        {
                            Numero = AppDbContext.GetNextJournalEntryNumber(db, nextFy.Id, nextStart.Year),
                            Date = nextStart,
                            JournalCode = "AN",
                            Piece = $"AN-{nextStart.Year}",
                            Libelle = $"À-nouveaux — Reprise des soldes de bilan de l'exercice {fy.DateDebut.Year}",
                            FiscalYearId = nextFy.Id,
                            Source = "A_Nouveaux",
                            CreeParUserId = userId,
                            DateCreation = DateTime.Now
                        };

                        foreach (var row in preview.LinesANouveaux)
                        {
                            var account = await db.Accounts.FirstAsync(a => a.Numero == row.AccountNumero);
                            // When a row names a party but has no party type, accounts starting
                            // with 401 are typed as supplier and all others as customer; such
                            // lines are labelled with the party name instead of the entry label.
                            var avecTiers = !string.IsNullOrWhiteSpace(row.TiersNom);
                            entryAn.Lines.Add(new JournalLine
                            {
                                AccountId = account.Id,
                                TiersType = row.TiersType ?? (avecTiers ? (row.AccountNumero.StartsWith("401") ? "Fournisseur" : "Client") : null),
                                TiersId = row.TiersId,
                                TiersNom = row.TiersNom,
                                Libelle = avecTiers ? "Solde reporté " + row.TiersNom : entryAn.Libelle,
                                Debit = row.Debit,
                                Credit = row.Credit
                            });
                        }

                        // Any imbalance throws here and the catch below rolls back the closed
                        // status, the new year and every closing entry.
                        ValidateEntryBalance(entryAn);
                        db.JournalEntries.Add(entryAn);
                    }

                    // Verrouillage de la période clôturée
                    var settings = await GetSettingsAsync(db);
                    // The lock date only moves forward: it is set to this year's end when none
                    // exists or when the existing one is earlier, and a later lock date is kept.
                    if (!settings.DateVerrouillage.HasValue || fy.DateFin.Date > settings.DateVerrouillage.Value.Date)
                    {
                        settings.DateVerrouillage = fy.DateFin.Date;
                    }
                    settings.DerniereMiseAJour = DateTime.Now;

                    // One save writes the closing entries, year updates, carry-forward entry and
                    // settings together before the commit.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    // The cloud sync request is made only after a successful commit, so a
                    // rolled-back closing never triggers it.
                    CloudSync.RequestCatalogSync(false);

                    // The log line records the net result formatted without decimals and the
                    // backup name, including when the backup step was skipped for a missing file.
                    LoggerService.Log("COMPTA_CLOTURE", $"Clôture définitive de l'exercice « {fy.Libelle} » par {user.Nom} (#{userId}). Résultat net = {preview.ResultatNet:N0} FCFA. Sauvegarde créée : {backupName}");
                }
                catch
                {
                    // Rollback covers everything saved inside the transaction, including a next
                    // fiscal year created above; the backup made before the transaction is left in
                    // place.
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                // As in the other methods, only a context created here is disposed.
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }
    }
}
