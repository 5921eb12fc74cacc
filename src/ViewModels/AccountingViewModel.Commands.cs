/*
 * Holds the command handlers of the accounting screen: VAT filtering, liquidation and
 * re-liquidation, the VAT payment and source dialogs, loading the income statement and balance
 * sheet, PDF and Excel exports, journal entry reversal, voucher printing, and switching between
 * tabs. Anything that needs the UI goes through nullable delegate properties such as
 * ShowMessageAsync, ConfirmAsync, OpenFilePathAsync and the Open...DialogAsync family. A handler
 * skips that step when its delegate is unset. Actions that change data usually finish with
 * RefreshAllDataAsync so the bound collections are rebuilt. Exports load the financial statements
 * on demand when IncomeStatementResult or BalanceSheetResult is still null. Failures are caught
 * and either shown through ShowMessageAsync or logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AccountingViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds FilteredVatEntries from AllVatEntries using SelectedVatFilter. The two known
        /// labels map to IsCollectee true and false, and any other value keeps every row.
        /// </summary>
        private void FilterVatEntries()
        {
            // With no source list there is nothing to filter, so FilteredVatEntries keeps its
            // previous contents.
            if (AllVatEntries == null) return;

            IEnumerable<VatEntryDetailRow> filtered = AllVatEntries;
            // This is an exact string match on display labels, so the filter options must carry
            // these literals character for character or no filtering happens.
            if (SelectedVatFilter == "TVA collectée (4431)")
            {
                filtered = filtered.Where(e => e.IsCollectee);
            }
            else if (SelectedVatFilter == "TVA récupérable (4452)")
            {
                filtered = filtered.Where(e => !e.IsCollectee);
            }

            // ToList runs the deferred Where once. The whole collection is replaced rather than
            // edited in place.
            FilteredVatEntries = new ObservableCollection<VatEntryDetailRow>(filtered.ToList());
        }

        /// <summary>
        /// RelayCommand generates a bindable command for the view. This one posts the VAT
        /// liquidation for the calendar month that contains StartDate.
        /// </summary>
        [RelayCommand]
        public async Task LiquidateVatAsync()
        {
            try
            {
                // Only the year and month of StartDate are used and EndDate is ignored. A
                // StartDate anywhere in month 3 liquidates month 3, even if the page range runs
                // over several months.
                var periodDate = StartDate.DateTime;
                // Falls back to user id 1 when no user is logged in.
                int userId = CurrentSession.CurrentUser?.Id ?? 1;
                await AccountingService.LiquidateVatAsync(periodDate.Year, periodDate.Month, userId, null);

                // The success message is optional. If the view has not set the delegate, success
                // is silent, but the refresh below still runs.
                if (ShowMessageAsync != null)
                {
                    // The MMMM yyyy format uses the current culture, so the month name follows the
                    // user's locale.
                    await ShowMessageAsync($"La liquidation de TVA du mois de {periodDate:MMMM yyyy} a été comptabilisée avec succès en journal OD.");
                }

                // Reloading makes the new liquidation entry and the updated VAT figures appear on
                // screen.
                await RefreshAllDataAsync();
            }
            catch (Exception ex)
            {
                // Any service failure ends here and is not rethrown. The refresh is skipped, so
                // the screen keeps its previous data.
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de la liquidation : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same month derivation and user fallback as LiquidateVatAsync. The service
        /// reverses the existing liquidation for that month and posts a fresh one.
        /// </summary>
        [RelayCommand]
        public async Task ReverseAndReliquidateVatAsync()
        {
            try
            {
                var periodDate = StartDate.DateTime;
                int userId = CurrentSession.CurrentUser?.Id ?? 1;
                await AccountingService.ReverseAndReliquidateVatAsync(periodDate.Year, periodDate.Month, userId, null);

                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync($"L'ancienne liquidation a été contre-passée et une nouvelle liquidation à jour a été générée.");
                }

                await RefreshAllDataAsync();
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de la contre-passation : " + ex.Message);
                }
            }
        }

        [RelayCommand]
        public async Task OpenVatPaymentAsync()
        {
            if (OpenVatPaymentDialogAsync != null)
            {
                // The dialog reports whether it did anything. Only a true result triggers the
                // reload, so a cancelled payment costs no refresh.
                bool result = await OpenVatPaymentDialogAsync();
                if (result)
                {
                    await RefreshAllDataAsync();
                }
            }
        }

        /// <summary>
        /// Exports the VAT statement for the page's date range to a PDF in the temp folder and
        /// opens it.
        /// </summary>
        [RelayCommand]
        public async Task ExportVatPdfAsync()
        {
            try
            {
                if (VatSummary == null)
                {
                    // VAT data is loaded lazily when the summary has never been computed.
                    await LoadVatDataAsync();
                }
                // A second check covers LoadVatDataAsync not producing a summary. In that case the
                // export returns quietly with no message.
                if (VatSummary == null) return;

                var periodTitle = AppConfig.FormatDate(StartDate.DateTime) + " au " + AppConfig.FormatDate(EndDate.DateTime);
                // The file name carries a timestamp to the second, so two exports in the same
                // second target the same path.
                string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Etat_TVA_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                // The PDF is generated synchronously on the calling thread before the file is
                // opened.
                PdfExportService.GenerateVatStatementPdf(VatSummary, periodTitle, filePath);
                LoggerService.Log("COMPTA", "Export PDF État de TVA généré par " + (CurrentSession.CurrentUser?.Nom ?? "Utilisateur"));

                if (OpenFilePathAsync != null)
                {
                    await OpenFilePathAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export PDF de TVA : " + ex.Message);
                }
            }
        }

        [RelayCommand]
        public async Task OpenVatSourceDocumentAsync(VatEntryDetailRow? row)
        {
            // A null row, such as a command fired with no selection, or an unset dialog delegate
            // makes this a no-op.
            if (row == null || OpenVatSourceDocumentDialogAsync == null) return;
            await OpenVatSourceDocumentDialogAsync(row);
        }

        /// <summary>
        /// Works out the reporting period from SelectedFinancialPeriodOption, then fills the income
        /// statement and balance sheet with one AppDbContext shared by every query.
        /// </summary>
        public async Task LoadFinancialStatementsDataAsync()
        {
            try
            {
                // Defaults to the page's date range with the time parts dropped. The branches
                // below may replace it.
                var start = StartDate.DateTime.Date;
                var end = EndDate.DateTime.Date;

                await using var db = new AppDbContext();

                // Override dates if a specific fiscal year is selected
                if (SelectedFinancialPeriodOption == "Exercice en cours (par défaut)")
                {
                    // Picks the open fiscal year that contains today. If several match, the one
                    // starting latest wins. If none match, the page dates stay.
                    var defaultActiveFy = await db.FiscalYears
                        .Where(f => f.Statut == "Ouvert" && f.DateDebut <= DateTime.Today && f.DateFin >= DateTime.Today)
                        .OrderByDescending(f => f.DateDebut)
                        .FirstOrDefaultAsync();
                    if (defaultActiveFy != null)
                    {
                        start = defaultActiveFy.DateDebut;
                        end = defaultActiveFy.DateFin;
                    }
                }
                else if (SelectedFinancialPeriodOption != "Période personnalisée (de la page)")
                {
                    // Any other option is treated as a fiscal year label. If no Libelle matches,
                    // the page dates are kept.
                    var fy = await db.FiscalYears.FirstOrDefaultAsync(f => f.Libelle == SelectedFinancialPeriodOption);
                    if (fy != null)
                    {
                        start = fy.DateDebut;
                        end = fy.DateFin;
                    }
                }

                // Determine if selected fiscal year is closed to deactivate stock checkbox
                var activeFy = await db.FiscalYears
                    .Where(f => f.DateDebut <= end && f.DateFin >= start)
                    .OrderByDescending(f => f.DateDebut)
                    .FirstOrDefaultAsync();

                // The query above takes the latest-starting fiscal year that overlaps start
                // through end. If no year overlaps, the period counts as not closed.
                bool isFyClosed = activeFy != null && activeFy.Statut == "Cloture";

                // Stock estimation only for an open period that is still running
                CanEstimateStock = !isFyClosed && end.Date >= DateTime.Today.Date;
                // The flag is forced off when estimation isn't allowed, so an earlier true value
                // cannot reach the calculations below. A period ending yesterday gives
                // CanEstimateStock false and therefore IncludeStockEstimation false.
                if (!CanEstimateStock)
                {
                    IncludeStockEstimation = false;
                }

                // Avertir si la période affichée est un exercice partiel (nouvelle société).
                PartialYearNotice = await Services.Commissioning.GoLiveService.GetPartialYearNoticeAsync(db, start, end);

                // This must run after the IncludeStockEstimation adjustment, because both
                // statements read it. The same db context is passed in to reuse the connection.
                var isResult = await AccountingService.GetIncomeStatementAsync(start, end, IncludeStockEstimation, db);
                IncomeStatementResult = isResult;
                // New collections are built from the result items so the bound grids show the new
                // period.
                IncomeStatementItems = new ObservableCollection<IncomeStatementItem>(isResult.Items);

                // Note the argument order: end comes first, then start.
                var bsResult = await AccountingService.GetBalanceSheetAsync(end, start, IncludeStockEstimation, db);
                BalanceSheetResult = bsResult;
                ActifLines = new ObservableCollection<BalanceSheetLine>(bsResult.ActifLines);
                PassifLines = new ObservableCollection<BalanceSheetLine>(bsResult.PassifLines);

                // Notify SIG properties changed for bindings
                OnPropertyChanged(nameof(FormattedVentesMarchandises));
                // These names are raised explicitly after the results change so bindings re-read
                // them. Any new summary property bound in the view needs its own call here.
                OnPropertyChanged(nameof(FormattedMargeCommerciale));
                OnPropertyChanged(nameof(FormattedTauxMarge));
                OnPropertyChanged(nameof(FormattedValeurAjoutee));
                OnPropertyChanged(nameof(FormattedTauxVA));
                OnPropertyChanged(nameof(FormattedResultatNetSIG));
                OnPropertyChanged(nameof(IsResultatNetBenefice));

                OnPropertyChanged(nameof(FormattedTotalActif));
                OnPropertyChanged(nameof(FormattedTotalPassif));
                OnPropertyChanged(nameof(IsBilanEquilibre));
                OnPropertyChanged(nameof(BilanEcart));
            }
            catch (Exception ex)
            {
                // Errors are only logged and the user sees no message. The previous results stay
                // in place, so a following export may use older figures, or skip entirely if
                // nothing was ever loaded.
                LoggerService.LogError("COMPTA", "Erreur lors du calcul des états financiers", ex);
            }
        }

        [RelayCommand]
        public void SwitchToIncomeStatementView()
        {
            // Index 0 is the income statement view and index 1 is the balance sheet view.
            SelectedFinancialViewIndex = 0;
        }

        [RelayCommand]
        public void SwitchToBalanceSheetView()
        {
            SelectedFinancialViewIndex = 1;
        }

        [RelayCommand]
        public async Task ExportFinancialPdfAsync()
        {
            try
            {
                // Loads both statements when either is missing. Whatever that load leaves behind
                // decides whether the export runs.
                if (IncomeStatementResult == null || BalanceSheetResult == null)
                {
                    await LoadFinancialStatementsDataAsync();
                }

                // If loading failed, both results are still null and the command ends without a
                // file or a message.
                if (IncomeStatementResult != null && BalanceSheetResult != null)
                {
                    // The title uses the statement's own dates, which may be fiscal year bounds
                    // rather than the page dates.
                    var periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                    string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Etats_Financiers_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                    PdfExportService.GenerateFinancialStatementsPdf(IncomeStatementResult, BalanceSheetResult, periodTitle, filePath);
                    LoggerService.Log("COMPTA", "Export PDF États financiers généré par " + (CurrentSession.CurrentUser?.Nom ?? "Utilisateur"));

                    if (OpenFilePathAsync != null)
                    {
                        await OpenFilePathAsync(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export PDF des états financiers : " + ex.Message);
                }
            }
        }

        [RelayCommand]
        public async Task ExportFinancialExcelAsync()
        {
            try
            {
                // Same lazy-loading rule as the PDF export. Only the output format and file
                // extension differ.
                if (IncomeStatementResult == null || BalanceSheetResult == null)
                {
                    await LoadFinancialStatementsDataAsync();
                }

                if (IncomeStatementResult != null && BalanceSheetResult != null)
                {
                    var periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                    string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Etats_Financiers_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");

                    ExcelExportService.ExportFinancialStatementsExcel(IncomeStatementResult, BalanceSheetResult, periodTitle, filePath);
                    LoggerService.Log("COMPTA", "Export Excel États financiers généré par " + (CurrentSession.CurrentUser?.Nom ?? "Utilisateur"));

                    if (OpenFilePathAsync != null)
                    {
                        await OpenFilePathAsync(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export Excel des états financiers : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Both aliases reload both statements, because the two are always computed together.
        /// </summary>
        public Task LoadIncomeStatementDataAsync() => LoadFinancialStatementsDataAsync();
        public Task LoadBalanceSheetDataAsync() => LoadFinancialStatementsDataAsync();

        [RelayCommand]
        public async Task OpenNewEntryAsync()
        {
            if (OpenNewEntryDialogAsync != null)
            {
                // The refresh runs whether or not anything was saved in the dialog, since the
                // dialog returns no result.
                await OpenNewEntryDialogAsync();
                await RefreshAllDataAsync();
            }
        }

        [RelayCommand]
        public async Task OpenNewExpenseAsync()
        {
            if (OpenNewExpenseDialogAsync != null)
            {
                await OpenNewExpenseDialogAsync();
                await RefreshAllDataAsync();
            }
        }

        [RelayCommand]
        public async Task OpenAddTreasuryAccountAsync()
        {
            if (OpenAddTreasuryAccountDialogAsync != null)
            {
                await OpenAddTreasuryAccountDialogAsync();
                await RefreshAllDataAsync();
            }
        }

        [RelayCommand]
        public async Task OpenConsistencyCheckAsync()
        {
            if (OpenConsistencyDialogAsync != null)
            {
                await OpenConsistencyDialogAsync();
                await RefreshAllDataAsync();
            }
        }

        [RelayCommand]
        public async Task OpenSettingsAsync()
        {
            // Settings may change the filter choices, so the options are reloaded before the data
            // that depends on them.
            if (OpenSettingsDialogAsync != null)
            {
                await OpenSettingsDialogAsync();
                await LoadFilterOptionsAsync();
                await RefreshAllDataAsync();
            }
        }

        /// <summary>
        /// Set by the view. Unlike most dialog openers here, no refresh follows it.
        /// </summary>
        public Func<Task>? OpenValidationDossierAsync { get; set; }

        /// <summary>
        /// The method cannot share its name with the delegate property above, so it has no Async
        /// suffix. The generated command is OpenValidationDossierCommand.
        /// </summary>
        [RelayCommand]
        public async Task OpenValidationDossier()
        {
            if (OpenValidationDossierAsync != null)
            {
                await OpenValidationDossierAsync();
            }
        }

        [RelayCommand]
        public async Task OpenGuideAsync()
        {
            if (OpenGuideDialogAsync != null)
            {
                await OpenGuideDialogAsync();
            }
        }

        /// <summary>
        /// Tab indices must match the bottom tab order in the view and the cases in ExportPdfAsync:
        /// 0 entries, 1 secondary journals, 2 general ledger, 3 trial balance, 4 income statement,
        /// 5 balance sheet.
        /// </summary>
        [RelayCommand]
        public void SwitchToEntriesTab() => SelectedBottomTabIndex = 0;

        [RelayCommand]
        public void SwitchToTab1() => SelectedBottomTabIndex = 1;

        [RelayCommand]
        public void SwitchToTab2() => SelectedBottomTabIndex = 2;

        [RelayCommand]
        public void SwitchToTab3() => SelectedBottomTabIndex = 3;

        [RelayCommand]
        public void SwitchToTab4() => SelectedBottomTabIndex = 4;

        [RelayCommand]
        public void SwitchToTab5() => SelectedBottomTabIndex = 5;

        [RelayCommand]
        public async Task ReverseEntryAsync(JournalEntry? entry)
        {
            // Already-reversed entries are refused before any confirmation is asked for.
            if (entry == null) return;

            if (entry.EstContrePassee)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Cette écriture a déjà été contre-passée.");
                }
                return;
            }

            // When no confirmation delegate is set, the reversal goes ahead without asking.
            if (ConfirmAsync != null)
            {
                string msg = $"Attention : La contre-passation va créer une écriture inverse pour annuler comptablement {entry.Numero}.\n\nNote : La contre-passation n'annule pas le document source dans l'application (vente, commande, etc.).\n\nSouhaitez-vous continuer ?";
                bool confirmed = await ConfirmAsync(msg);
                if (!confirmed) return;
            }

            try
            {
                // Unlike the VAT commands, the user id stays null here when nobody is logged in.
                int? userId = CurrentSession.CurrentUser?.Id;
                // The reversing entry is dated today, not on the original entry's date.
                await AccountingService.ReverseEntryAsync(entry.Id, DateTime.Today, userId, "Contre-passation");

                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync($"L'écriture {entry.Numero} a été contre-passée avec succès.");
                }

                await RefreshAllDataAsync();
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de la contre-passation : " + ex.Message);
                }
            }
        }

        [RelayCommand]
        public async Task PrintVoucherAsync(JournalEntry? entry)
        {
            if (entry == null) return;

            try
            {
                // The name comes only from the entry number, with no timestamp. Printing the same
                // entry again writes to the same temp file.
                string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Piece_{entry.Numero}.pdf");
                PdfExportService.GenerateVoucherPdf(entry, filePath);
                
                if (OpenFilePathAsync != null)
                {
                    await OpenFilePathAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'impression de la pièce : " + ex.Message);
                }
            }
        }

        [RelayCommand]
        public async Task OpenSourceDocumentAsync(JournalEntry? entry)
        {
            // Passes the entry itself to the view's dialog, which decides how to show its source
            // document.
            if (entry == null || OpenSourceDocumentDialogAsync == null) return;
            await OpenSourceDocumentDialogAsync(entry);
        }

        [RelayCommand]
        public async Task ReclassifyLineAsync(JournalLine? line)
        {
            if (line == null || OpenReclassifyDialogAsync == null) return;
            // A refresh follows the dialog because reclassifying changes the account on a posted
            // line.
            await OpenReclassifyDialogAsync(line);
            await RefreshAllDataAsync();
        }

        /// <summary>
        /// Exports whatever the current bottom tab shows. Tab 0 queries the database fresh, tabs 1
        /// to 3 print the collections already loaded, and tabs 4 and 5 load the statements if
        /// needed.
        /// </summary>
        [RelayCommand]
        public async Task ExportPdfAsync()
        {
            try
            {
                string periodTitle = AppConfig.FormatDate(StartDate.DateTime) + " au " + AppConfig.FormatDate(EndDate.DateTime);
                string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Export_Comptabilite_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                switch (SelectedBottomTabIndex)
                {
                    case 0: // Journal des Écritures
                    {
                        await using var db = new AppDbContext();
                        var start = StartDate.DateTime.Date;
                        // Stretches end to the last tick of the end day. End day 00:00 plus one
                        // day minus one tick is 23:59:59.9999999, so entries timestamped during
                        // that day are included.
                        var end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);
                        var entries = await db.JournalEntries
                            .Include(e => e.Lines)
                            .ThenInclude(l => l.Account)
                            .Where(e => e.Date >= start && e.Date <= end)
                            .OrderBy(e => e.Date)
                            .ToListAsync();

                        PdfExportService.GenerateJournalEntriesPdf(entries, periodTitle, filePath);
                        break;
                    }
                    case 1: // Journaux Secondaires
                    {
                        // The option label is split in two. The first space-delimited token is the
                        // journal code, and the text after the em dash is its type, so "VT —
                        // Ventes" gives "VT" and "Ventes". Without a dash, IndexOf returns -1, the
                        // +1 makes it 0, and the whole label becomes the type.
                        var opt = SelectedJournalOption!.Split(' ')[0].Trim();
                        var tpe = SelectedJournalOption.Substring(SelectedJournalOption.IndexOf('—') + 1).Trim();
                        PdfExportService.GenerateJournalReportPdf(opt, tpe, JournalEntries.ToList(), periodTitle, filePath);
                        break;
                    }
                    case 2: // Grand Livre
                        PdfExportService.GenerateGeneralLedgerPdf(GeneralLedgerSections.ToList(), periodTitle, filePath);
                        break;
                    case 3: // Balance
                    {
                        // The trial balance is rebuilt from the totals the view-model already
                        // shows, rather than recomputed.
                        var result = new TrialBalanceResult
                        {
                            Rows = BalanceRows.ToList(),
                            TotalMouvementsDebit = BalanceTotalMvtDebit,
                            TotalMouvementsCredit = BalanceTotalMvtCredit,
                            TotalSoldesDebiteurs = BalanceTotalSoldeDebiteur,
                            TotalSoldesCrediteurs = BalanceTotalSoldeCrediteur
                        };
                        PdfExportService.GenerateTrialBalancePdf(result, periodTitle, filePath);
                        break;
                    }
                    case 4: // Compte de résultat
                        if (IncomeStatementResult == null)
                        {
                            await LoadIncomeStatementDataAsync();
                        }
                        if (IncomeStatementResult != null)
                        {
                            // The title is replaced by the statement's own range, which may differ
                            // from the page dates when a fiscal year option is selected.
                            periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                            PdfExportService.GenerateIncomeStatementPdf(IncomeStatementResult, periodTitle, filePath);
                        }
                        break;
                    case 5: // Bilan
                        if (BalanceSheetResult == null)
                        {
                            await LoadBalanceSheetDataAsync();
                        }
                        if (BalanceSheetResult != null)
                        {
                            // The balance sheet borrows the income statement's dates for its
                            // title, because both are loaded together. Otherwise the page range is
                            // kept.
                            if (IncomeStatementResult != null)
                            {
                                periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                            }
                            PdfExportService.GenerateBalanceSheetPdf(BalanceSheetResult, periodTitle, filePath);
                        }
                        break;
                }

                // The log records the numeric tab index, not the tab's name.
                string status = $"Export PDF de l'onglet {SelectedBottomTabIndex} généré par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}";
                LoggerService.Log("COMPTA", status);
                if (OpenFilePathAsync != null)
                {
                    await OpenFilePathAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export PDF : " + ex.Message);
                }
            }
        }
    }
}
