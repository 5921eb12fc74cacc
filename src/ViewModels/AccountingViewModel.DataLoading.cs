/*
 * Loads and refreshes the data behind the accounting screen: period, fiscal-year status, lock
 * state, KPIs, charts, treasury, recent entries and whichever bottom tab is active.
 * InitializeAsync runs a fixed sequence: fill the filter lists, consume any pending report request
 * (tab and period), refresh everything, then check the first-run wizard. RefreshAllDataAsync opens
 * one AppDbContext for its own queries and delegates most figures to AccountingService before
 * calling LoadTabSpecificDataAsync, which picks a loader by tab index 0–5. The journal, ledger and
 * trial-balance loaders stretch the end date to the last tick of its day so the whole final day is
 * included. The paging and reset commands change state and then start LoadPagedEntriesAsync
 * without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

    public partial class AccountingViewModel : ViewModelBase
    {
        // ==========================================
        // == NAVIGATION & PÉRIODE PAR DÉFAUT
        // ==========================================

        // Consomme la demande en attente (onglet + période initiaux) puis l'efface.
        private void ApplyPendingReport()
        {
            // The request is read and then set to null, so it applies once and any later call
            // returns at once.
            var p = _pendingReport;
            if (p == null) return;
            _pendingReport = null;

            var today = DateTime.Today;
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);
            // Integer division gives the quarter's first month; for month 8, (7 / 3) * 3 + 1 = 7,
            // so July 1.
            var firstOfQuarter = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
            string periodLabel;
            // A request is labelled as a preset only if both bounds match that preset exactly; any
            // other range becomes "Personnalisée".
            if (p.Value.start == firstOfMonth && p.Value.end == firstOfMonth.AddMonths(1).AddDays(-1))
                periodLabel = "Mois en cours";
            else if (p.Value.start == firstOfMonth.AddMonths(-1) && p.Value.end == firstOfMonth.AddDays(-1))
                periodLabel = "Mois précédent";
            else if (p.Value.start == firstOfQuarter && p.Value.end == firstOfQuarter.AddMonths(3).AddDays(-1))
                periodLabel = "Trimestre en cours";
            else if (p.Value.start == new DateTime(today.Year, 1, 1) && p.Value.end == new DateTime(today.Year, 12, 31))
                periodLabel = "Exercice en cours";
            else
                periodLabel = "Personnalisée";

            // Only a custom range copies the requested dates into StartDate and EndDate here; for
            // a preset, only the label is set.
            SelectedPeriodOption = periodLabel;
            if (periodLabel == "Personnalisée")
            {
                StartDate = new DateTimeOffset(p.Value.start);
                EndDate = new DateTimeOffset(p.Value.end);
            }

            // Tab 5 makes the financial statements follow the page's own period, and fsFinAnnuel
            // picks view 1 instead of view 0.
            if (p.Value.tabIndex == 5)
            {
                SelectedFinancialPeriodOption = "Période personnalisée (de la page)";
                SelectedFinancialViewIndex = p.Value.fsFinAnnuel ? 1 : 0;
            }

            // The tab is set last, after the period and financial options it depends on are in
            // place.
            SelectedBottomTabIndex = p.Value.tabIndex;
        }

        // ==========================================
        // == INITIALISATION & CHARGEMENT
        // ==========================================
        #region Initialization

        public async Task InitializeAsync()
        {
            // The filter lists are loaded first so the pending report can select from them, and
            // the pending report is applied before the refresh so the refresh uses the requested
            // period and tab.
            await LoadFilterOptionsAsync();
            ApplyPendingReport();
            await RefreshAllDataAsync();
            await CheckFirstRunWizardAsync();
        }

        /// <summary>
        /// Turns the selected period label into dates. "Personnalisée" only raises IsCustomPeriod
        /// and keeps the current dates; an unknown label changes nothing.
        /// </summary>
        private void UpdatePeriodDates()
        {
            DateTime today = DateTime.Today;
            switch (SelectedPeriodOption)
            {
                case "Mois en cours":
                    IsCustomPeriod = false;
                    StartDate = new DateTimeOffset(new DateTime(today.Year, today.Month, 1));
                    // DaysInMonth yields the true last day, e.g. 29 for February in a leap year.
                    EndDate = new DateTimeOffset(new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)));
                    break;
                case "Mois précédent":
                    IsCustomPeriod = false;
                    // Year and month come from prevMonth, so in January this gives December of the
                    // previous year.
                    DateTime prevMonth = today.AddMonths(-1);
                    StartDate = new DateTimeOffset(new DateTime(prevMonth.Year, prevMonth.Month, 1));
                    EndDate = new DateTimeOffset(new DateTime(prevMonth.Year, prevMonth.Month, DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month)));
                    break;
                case "Trimestre en cours":
                    IsCustomPeriod = false;
                    int startMonthQuarter = ((today.Month - 1) / 3) * 3 + 1;
                    var startQuarter = new DateTime(today.Year, startMonthQuarter, 1);
                    // The quarter end is its start plus three months minus one day, e.g. July 1
                    // gives September 30.
                    var endQuarter = startQuarter.AddMonths(3).AddDays(-1);
                    StartDate = new DateTimeOffset(startQuarter);
                    EndDate = new DateTimeOffset(endQuarter);
                    break;
                case "Exercice en cours":
                    IsCustomPeriod = false;
                    StartDate = new DateTimeOffset(new DateTime(today.Year, 1, 1));
                    EndDate = new DateTimeOffset(new DateTime(today.Year, 12, 31));
                    break;
                case "Personnalisée":
                    IsCustomPeriod = true;
                    break;
            }
        }

        /// <summary>
        /// Sets IsLoading for the whole refresh. Any exception is logged and not rethrown, and
        /// properties assigned before the failure keep their new values.
        /// </summary>
        public async Task RefreshAllDataAsync()
        {
            IsLoading = true;
            try
            {
                // Unlike the tab loaders, these bounds are used as they are, with no stretch to
                // the end of the day.
                DateTime start = StartDate.DateTime;
                DateTime end = EndDate.DateTime;

                await using var db = new AppDbContext();

                // Exercice ouvert vs exercice clôturé, détecté via l'exercice
                // contenant la période affichée.
                var activeFy = await db.FiscalYears
                    .Where(f => f.Statut == "Ouvert" && f.DateDebut <= end && f.DateFin >= start)
                    .OrderByDescending(f => f.DateDebut)
                    .FirstOrDefaultAsync();
                // An open fiscal year counts if it overlaps the displayed period at all; when
                // several overlap, the one starting latest wins.
                HasOpenFiscalYear = activeFy != null;
                CurrentFiscalYearTitle = activeFy != null
                    ? activeFy.Libelle + " (" + activeFy.PeriodeDisplay + ")"
                    : "Aucun exercice ouvert";

                // Same overlap rule but ignoring status, so the closed flag reflects the
                // latest-starting overlapping year even when an open one also overlaps.
                var coveringFy = await db.FiscalYears
                    .Where(f => f.DateDebut <= end && f.DateFin >= start)
                    .OrderByDescending(f => f.DateDebut)
                    .FirstOrDefaultAsync();
                IsFiscalYearClosed = coveringFy?.Statut == "Cloture";

                var lockDate = await AccountingService.GetLockDateAsync(db);
                // The period is locked as soon as its start is on or before the lock date. For
                // example, a lock at the end of March with a period starting March 1 is locked
                // even if the period runs past the lock.
                IsPeriodLocked = lockDate.HasValue && start.Date <= lockDate.Value.Date;
                LockedPeriodBadgeText = lockDate.HasValue
                    ? $"Période verrouillée jusqu'au {lockDate.Value:dd/MM/yyyy}"
                    : "Période verrouillée";

                // KPI Métriques (via le service)
                AccountingKpiResult kpis = await AccountingService.GetKpisAsync(start, end);
                TotalProduitsHT = kpis.ProduitsHT;
                TotalChargesHT = kpis.ChargesHT;
                ResultatPeriode = kpis.ResultatPeriode;
                SoldeTresorerie = kpis.SoldeTresorerie;

                // KPI Trends : affiché uniquement si la période précédente a des mouvements
                HasVariationProduits = kpis.HasPreviousPeriodData && kpis.VariationProduits.HasValue;
                // Zero or a positive value gets a "+" prefix, and a negative value keeps its own
                // minus sign. F1 keeps one decimal, so 12.345 shows as 12.3. A null variation, or
                // no data for the previous period, leaves the text empty.
                VariationProduitsText = !HasVariationProduits ? string.Empty : $"{(kpis.VariationProduits >= 0 ? "+" : "")}{kpis.VariationProduits:F1} % par rapport à la période précédente";
                HasVariationCharges = kpis.HasPreviousPeriodData && kpis.VariationCharges.HasValue;
                VariationChargesText = !HasVariationCharges ? string.Empty : $"{(kpis.VariationCharges >= 0 ? "+" : "")}{kpis.VariationCharges:F1} % par rapport à la période précédente";
                HasVariationResultat = kpis.HasPreviousPeriodData && kpis.VariationResultat.HasValue;
                VariationResultatText = !HasVariationResultat ? string.Empty : $"{(kpis.VariationResultat >= 0 ? "+" : "")}{kpis.VariationResultat:F1} % par rapport à la période précédente";
                // The formatted values are derived from the totals just set, so their change
                // notifications are raised by hand.
                OnPropertyChanged(nameof(FormattedProduitsHT));
                OnPropertyChanged(nameof(FormattedChargesHT));
                OnPropertyChanged(nameof(FormattedResultatPeriode));
                OnPropertyChanged(nameof(FormattedSoldeTresorerie));

                // The chart uses the open fiscal year if one was found, otherwise the overlapping
                // one; with neither, it gets an empty list and HasMonthlyData becomes false.
                var fyForChart = activeFy ?? coveringFy;
                var monthlyData = fyForChart != null
                    ? await AccountingService.GetMonthlyEvolutionAsync(fyForChart.Id)
                    : new List<MonthlyAccountingPoint>();
                MonthlyChartData = new ObservableCollection<MonthlyAccountingPoint>(monthlyData);
                // Months where every amount is zero do not count as data.
                HasMonthlyData = monthlyData.Any(m => m.Produits > 0m || m.Charges > 0m);

                // Distribution des charges — déléguée au service.
                var expDist = await AccountingService.GetExpenseGroupDistributionAsync(start, end);
                ExpenseDistribution = new ObservableCollection<ExpenseGroupDistribution>(expDist);
                TotalExpenseDonut = expDist.Sum(e => e.Montant);
                // Both a group and a positive total are required, so groups that add up to zero
                // still show as having no data.
                HasExpenseData = expDist.Count > 0 && TotalExpenseDonut > 0m;
                OnPropertyChanged(nameof(FormattedTotalExpenseDonut));

                // Soldes de Trésorerie
                var treasury = await AccountingService.GetTreasuryAccountsBalancesAsync(end);
                // Balances are taken as of the period end only.
                TreasuryAccounts = new ObservableCollection<TreasuryAccountItem>(treasury);

                // Recent Journal Entries
                var recentEntries = await db.JournalEntries
                    .Include(e => e.Lines)
                    .OrderByDescending(e => e.Date)
                    .ThenByDescending(e => e.Id)
                    .Take(5)
                    .ToListAsync();
                // These are the five latest entries in the whole database, not only in the period.
                // Ties on date go to the higher Id.
                RecentEntries = new ObservableCollection<JournalEntry>(recentEntries);

                // Trigger data load for the active tab
                await LoadTabSpecificDataAsync(SelectedBottomTabIndex);
            }
            catch (Exception ex)
            {
                // Errors are logged here and not passed to callers such as InitializeAsync.
                LoggerService.LogException(ex, "AccountingViewModel.RefreshAllDataAsync");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Only active accounts appear, ordered by number. Every item reads "Numero - Libelle", and
        /// the tab loaders recover the number by splitting on the first space.
        /// </summary>
        private async Task LoadFilterOptionsAsync()
        {
            await using var db = new AppDbContext();

            // Accounts
            var accounts = await db.Accounts.Where(a => a.Actif).OrderBy(a => a.Numero).ToListAsync();
            // Index 0 is the "all accounts" value that LoadGeneralLedgerDataAsync treats as no
            // filter.
            var accountList = new List<string> { "Tous les comptes" };
            accountList.AddRange(accounts.Select(a => $"{a.Numero} - {a.Libelle}"));
            AccountFilterList = new ObservableCollection<string>(accountList);

            // GL combobox option list
            var glList = new List<string> { "Tous les comptes" };
            glList.AddRange(accounts.Select(a => $"{a.Numero} - {a.Libelle}"));
            GlAccountsList = new ObservableCollection<string>(glList);

            // Journals list
            var journals = await db.Journals.OrderBy(j => j.Code).ToListAsync();
            var journalList = new List<string> { "Tous les journaux" };
            journalList.AddRange(journals.Select(j => $"{j.Code} - {j.Libelle}"));
            JournalFilterList = new ObservableCollection<string>(journalList);

            // Financial period options
            var fyList = new List<string>
            {
                "Exercice en cours (par défaut)",
                "Période personnalisée (de la page)"
            };
            // Fiscal years are added newest first, after the two fixed options.
            var fys = await db.FiscalYears.OrderByDescending(f => f.DateDebut).ToListAsync();
            foreach (var fy in fys)
            {
                fyList.Add(fy.Libelle);
            }
            FinancialPeriodOptions = new ObservableCollection<string>(fyList);
        }

        /// <summary>
        /// Any index outside 0–5 loads nothing.
        /// </summary>
        private async Task LoadTabSpecificDataAsync(int tabIndex)
        {
            switch (tabIndex)
            {
                case 0:
                    await LoadPagedEntriesAsync();
                    break;
                case 1:
                    await LoadJournalReportDataAsync();
                    break;
                case 2:
                    await LoadGeneralLedgerDataAsync();
                    break;
                case 3:
                    await LoadTrialBalanceDataAsync();
                    break;
                case 4:
                    await LoadVatDataAsync();
                    break;
                case 5:
                    await LoadFinancialStatementsDataAsync();
                    break;
            }
        }

        /// <summary>
        /// Search, count and paging all happen in ExecuteSearchAndPaginationAsync; errors are
        /// logged and IsLoading is reset in every case.
        /// </summary>
        public async Task LoadPagedEntriesAsync()
        {
            IsLoading = true;
            try
            {
                // Filtres, comptage et page courante : ExecuteSearchAndPaginationAsync.
                await ExecuteSearchAndPaginationAsync();
                // The page count may have changed, so both paging commands are asked to
                // re-evaluate their enabled state.
                PrevPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AccountingViewModel.LoadPagedEntriesAsync");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public void PrevPage()
        {
            // The task is not awaited, but LoadPagedEntriesAsync catches its own exceptions.
            if (CanPrevPage)
            {
                CurrentPage--;
                _ = LoadPagedEntriesAsync();
            }
        }

        [RelayCommand]
        public void NextPage()
        {
            if (CanNextPage)
            {
                CurrentPage++;
                _ = LoadPagedEntriesAsync();
            }
        }

        [RelayCommand]
        public void ResetFilters()
        {
            SearchFilter = string.Empty;
            SelectedAccountFilter = "Tous les comptes";
            SelectedJournalFilter = "Tous les journaux";
            SelectedSourceFilter = "Toutes les sources";
            MontantMinFilter = null;
            MontantMaxFilter = null;
            TiersFilter = string.Empty;
            // The filters change how many results there are, so paging restarts at page 1.
            CurrentPage = 1;
            _ = LoadPagedEntriesAsync();
        }

        private async Task LoadJournalReportDataAsync()
        {
            // The end is moved to the last tick of its day, so entries timestamped during the
            // final day are included.
            DateTime start = StartDate.DateTime.Date;
            DateTime end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);
            // The journal code is the text before the first space of "Code - Libelle".
            string journalCode = SelectedJournalOption.Split(' ')[0].Trim();

            await using var db = new AppDbContext();
            var entries = await db.JournalEntries
                .Include(e => e.Lines)
                .ThenInclude(l => l.Account)
                .Where(e => e.JournalCode == journalCode && e.Date >= start && e.Date <= end)
                .OrderBy(e => e.Date)
                .ThenBy(e => e.Numero)
                .ToListAsync();

            JournalEntries = new ObservableCollection<JournalEntry>(entries);
            JournalTotalDebit = entries.Sum(e => e.TotalDebit);
            JournalTotalCredit = entries.Sum(e => e.TotalCredit);
            OnPropertyChanged(nameof(FormattedJournalTotalDebit));
            OnPropertyChanged(nameof(FormattedJournalTotalCredit));
        }

        private async Task LoadGeneralLedgerDataAsync()
        {
            DateTime start = StartDate.DateTime.Date;
            DateTime end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);

            string? accountFilter = null;
            // A blank choice or the "all accounts" value leaves the filter null, meaning every
            // account.
            if (!string.IsNullOrWhiteSpace(SelectedGlAccount) && SelectedGlAccount != "Tous les comptes")
            {
                accountFilter = SelectedGlAccount.Split(' ')[0].Trim();
            }

            // Agrégation déléguée à AccountingService.
            var sections = await AccountingService.GetGeneralLedgerAsync(accountFilter, start, end);
            GeneralLedgerSections = new ObservableCollection<GeneralLedgerAccountSection>(sections);
        }

        private async Task LoadTrialBalanceDataAsync()
        {
            // Période normalisée comme Grand Livre / Journaux : la journée de fin
            // est incluse en entier.
            DateTime start = StartDate.DateTime.Date;
            DateTime end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);
            int? selectedClass = null;
            // Substring(7, 1) reads the single character after "Classe ", so "Classe 4" gives 4.
            // Any other label, or a non-digit there, leaves the filter null.
            if (SelectedClassFilter.StartsWith("Classe ") && int.TryParse(SelectedClassFilter.Substring(7, 1), out int classNum))
            {
                selectedClass = classNum;
            }

            var result = await AccountingService.GetTrialBalanceAsync(start, end, selectedClass, OnlyAccountsWithMovements);

            BalanceRows = new ObservableCollection<TrialBalanceRow>(result.Rows);
            BalanceTotalMvtDebit = result.TotalMouvementsDebit;
            BalanceTotalMvtCredit = result.TotalMouvementsCredit;
            BalanceTotalSoldeDebiteur = result.TotalSoldesDebiteurs;
            BalanceTotalSoldeCrediteur = result.TotalSoldesCrediteurs;
            IsBalanceEquilibree = result.IsEquilibree;
            // The gap is the absolute difference between debit and credit balances, e.g. 1000 and
            // 950 give 50.
            BalanceEcart = Math.Abs(result.TotalSoldesDebiteurs - result.TotalSoldesCrediteurs);
        }

        public async Task LoadVatDataAsync()
        {
            // The VAT summary receives the raw period bounds. Errors are logged under "COMPTA" and
            // not rethrown, unlike the other tab loaders, whose errors reach RefreshAllDataAsync's
            // handler.
            try
            {
                // Récapitulatif TVA de la période, calculé par le service.
                var summary = await AccountingService.GetVatSummaryAsync(
                    StartDate.DateTime, EndDate.DateTime);

                VatSummary = summary;
                VatRates = new ObservableCollection<VatRateSummaryRow>(summary.RatesSummary);
                AllVatEntries = new ObservableCollection<VatEntryDetailRow>(summary.DetailEntries);
                // Liquidation is offered only while the period has not been liquidated yet.
                CanLiquidateVat = !summary.IsAlreadyLiquidated;
                IsVatLiquidationObsolete = summary.IsLiquidationObsolete;
                VatLiquidationEcart = summary.LiquidationObsoleteEcart;
                OnPropertyChanged(nameof(FormattedVatLiquidationEcart));
                // The current VAT filter is applied again to the freshly loaded entries.
                FilterVatEntries();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("COMPTA", "Erreur lors du chargement des données TVA", ex);
            }
        }

        #endregion
    }
