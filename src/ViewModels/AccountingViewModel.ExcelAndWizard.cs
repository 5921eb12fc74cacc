/*
 * Exports the accounting view's selected bottom tab to an Excel file in the temp folder and passes
 * the path to an injected opener. It also opens a setup wizard when no fiscal year exists. The
 * Journal tab re-reads entries from the database, while the other tabs reuse collections and
 * results already held on the view model. The income statement and balance sheet are loaded first
 * if they are still null. Failures are reported through ShowMessageAsync when that callback is
 * set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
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
        [RelayCommand]
        public async Task ExportExcelAsync()
        {
            try
            {
                string periodTitle = $"{AppConfig.FormatDate(StartDate.DateTime)} au {AppConfig.FormatDate(EndDate.DateTime)}";
                // The name is stamped to the second with yyyyMMdd_HHmmss, so two exports within
                // the same second get the same path.
                string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Export_Comptabilite_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");

                // Only indexes 0 to 5 write a file; any other index skips the export but still
                // logs and passes the path on.
                switch (SelectedBottomTabIndex)
                {
                    case 0: // Journal
                        await using (var db = new AppDbContext())
                        {
                            DateTime start = StartDate.DateTime.Date;
                            // End is the last tick of the end day, so entries stamped at any time
                            // on that day still fall inside the range.
                            DateTime end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);
                            var jEntries = await db.JournalEntries
                                .Include(e => e.Lines).ThenInclude(l => l.Account)
                                .Where(e => e.Date >= start && e.Date <= end)
                                .OrderBy(e => e.Date).ToListAsync();
                            ExcelExportService.ExportJournalEntriesExcel(jEntries, periodTitle, filePath);
                        }
                        break;
                    case 1: // Journaux Auxiliaires
                        // The option text has the journal code before its first space and the
                        // label after the em dash; with no dash, IndexOf gives -1 and the label
                        // becomes the whole string.
                        string byJ = SelectedJournalOption.Split(' ')[0].Trim();
                        string labelJ = SelectedJournalOption.Substring(SelectedJournalOption.IndexOf('—') + 1).Trim();
                        ExcelExportService.ExportJournalReportExcel(byJ, labelJ, JournalEntries.ToList(), periodTitle, filePath);
                        break;
                    case 2: // Grand Livre
                        ExcelExportService.ExportGeneralLedgerExcel(GeneralLedgerSections.ToList(), periodTitle, filePath);
                        break;
                    case 3: // Balance
                        ExcelExportService.ExportTrialBalanceExcel(new TrialBalanceResult
                        {
                            Rows = BalanceRows.ToList(),
                            TotalMouvementsDebit = BalanceTotalMvtDebit,
                            TotalMouvementsCredit = BalanceTotalMvtCredit,
                            TotalSoldesDebiteurs = BalanceTotalSoldeDebiteur,
                            TotalSoldesCrediteurs = BalanceTotalSoldeCrediteur
                        }, periodTitle, filePath);
                        break;
                    case 4: // Compte de Résultat
                        // Loads lazily; if the result is still null after loading, nothing is
                        // exported for this tab.
                        if (IncomeStatementResult == null) await LoadIncomeStatementDataAsync();
                        if (IncomeStatementResult != null)
                        {
                            // The period is taken from the result's own dates rather than the
                            // picker dates.
                            periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                            ExcelExportService.ExportIncomeStatementExcel(IncomeStatementResult, periodTitle, filePath);
                        }
                        break;
                    case 5: // Bilan
                        if (BalanceSheetResult == null) await LoadBalanceSheetDataAsync();
                        if (BalanceSheetResult != null)
                        {
                            // The balance sheet borrows the income statement's period when one is
                            // loaded; otherwise the picker range stands.
                            if (IncomeStatementResult != null)
                            {
                                periodTitle = AppConfig.FormatDate(IncomeStatementResult.StartDate) + " au " + AppConfig.FormatDate(IncomeStatementResult.EndDate);
                            }
                            ExcelExportService.ExportBalanceSheetExcel(BalanceSheetResult, periodTitle, filePath);
                        }
                        break;
                }

                LoggerService.Log("COMPTA", $"Export Excel de l'onglet {SelectedBottomTabIndex} généré par {CurrentSession.CurrentUser?.Nom ?? "Utilisateur"}");

                // The file is opened only if the view supplied an opener callback.
                if (OpenFilePathAsync != null)
                {
                    await OpenFilePathAsync(filePath);
                }
            }
            catch (Exception ex)
            {
                // Without a message callback, the exception is dropped silently.
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export Excel : " + ex.Message);
                }
            }
        }

        private async Task CheckFirstRunWizardAsync()
        {
            await using var db = new AppDbContext();
            bool hasFy = await db.FiscalYears.AnyAsync();
            // The wizard runs only when the FiscalYears table is empty and a dialog callback
            // exists. The full refresh afterwards lets the view show whatever the wizard created.
            if (!hasFy && OpenWizardDialogAsync != null)
            {
                await OpenWizardDialogAsync();
                await RefreshAllDataAsync();
            }
        }

    }
}
