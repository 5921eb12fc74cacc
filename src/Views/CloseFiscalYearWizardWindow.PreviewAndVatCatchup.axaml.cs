/*
 * Runs the later stages of a fiscal-year closing wizard. Next moves a step counter from 1 to 4:
 * step 2 loads the inventory, step 3 previews the closing and reopening entries, step 4 sets up
 * the final confirmation, and a further click closes the year. The preview uses either a stock
 * value typed in by hand or the inventory's theoretical total. A separate routine liquidates VAT
 * month by month across the fiscal year, then reloads the step 1 pre-checks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CloseFiscalYearWizardWindow : Window
    {
        private async Task LoadStep3PreviewAsync()
        {
            try
            {
                // The typed stock applies only when the box is checked and a value is present.
                // Otherwise the inventory's theoretical value is used, or 0 when no inventory is
                // loaded.
                decimal customStock = ChkCustomStock.IsChecked == true && NumCustomStock.Value.HasValue
                    ? NumCustomStock.Value.Value
                    : _inventory?.TotalTheoreticalValue ?? 0;

                _preview = await AccountingService.PreviewClosingEntriesAsync(_fiscalYearId, customStock);

                TxtStockInitialAnnule.Text = AppConfig.FormatAmount(_preview.StockInitialAnnule);
                TxtStockFinalConstate.Text = AppConfig.FormatAmount(_preview.StockFinalConstate);

                // The sign comes from EstBenefice and the amount is absolute. For example,
                // ResultatNet -1500 with no profit shows "- " before the formatted 1500, in red.
                TxtResultatNetDeterminé.Text = (_preview.EstBenefice ? "+ " : "- ") + AppConfig.FormatAmount(Math.Abs(_preview.ResultatNet));
                TxtResultatNetDeterminé.Foreground = _preview.EstBenefice ? Avalonia.Media.Brush.Parse("#15803D") : Avalonia.Media.Brush.Parse("#DC2626");
                TxtAffectationCompte.Text = _preview.EstBenefice ? "Bénéfice affecté au compte 131" : "Perte affectée au compte 139";

                // The closing grid lists three groups in this order: cancelled initial stock,
                // final stock, then result determination.
                var allClosingLines = new List<ClosingPreviewEntryRow>();
                allClosingLines.AddRange(_preview.LinesStockInitial);
                allClosingLines.AddRange(_preview.LinesStockFinal);
                allClosingLines.AddRange(_preview.LinesDeterminationResultat);

                DgClosingEntries.ItemsSource = allClosingLines;
                DgOpeningEntries.ItemsSource = _preview.LinesANouveaux;
            }
            catch (Exception ex)
            {
                // On failure, the texts and grids keep whatever they showed before.
                TxtExecutionError.Text = "Erreur aperçu : " + ex.Message;
            }
        }

        private async void CatchupVatMonthsAsync()
        {
            if (_fiscalYear == null) return;
            // The button stays disabled for the whole loop so the catch-up cannot start twice.
            BtnCatchupVat.IsEnabled = false;
            try
            {
                // Falls back to user id 1 when no user is logged in.
                int userId = CurrentSession.CurrentUser?.Id ?? 1;
                var errors = new List<string>();
                // Starting on the 1st keeps AddMonths on whole months. A year from 15 Mar to 28
                // Feb runs 12 times, the last with 1 Feb.
                var start = new DateTime(_fiscalYear.DateDebut.Year, _fiscalYear.DateDebut.Month, 1);
                var end = _fiscalYear.DateFin.Date;
                for (var m = start; m <= end; m = m.AddMonths(1))
                {
                    var monthEnd = new DateTime(m.Year, m.Month, DateTime.DaysInMonth(m.Year, m.Month));
                    // A month is processed only once its last day is today or earlier.
                    if (monthEnd > DateTime.Today) continue; // skip future months
                    // An "already recorded" message is ignored. Other failures are logged and
                    // collected so the remaining months still run.
                    try { await AccountingService.LiquidateVatAsync(m.Year, m.Month, userId); }
                    catch (System.InvalidOperationException ex) when (ex.Message.Contains("déjà été enregistrée")) { /* déjà liquidé — ignorer */ }
                    catch (Exception ex) { LoggerService.LogException(ex, $"CloseFiscalYearWizardWindow - liquidation TVA {m:MM/yyyy}"); errors.Add($"{m:MM/yyyy} : {ex.Message}"); }
                }
                // Reloads the pre-checks so they show the new VAT state.
                await LoadStep1PreChecksAsync();
                if (errors.Count > 0)
                {
                    await new ConfirmDialog($"La TVA n'a pas pu être liquidée pour certains mois :\n{string.Join("\n", errors)}", infoOnly: true).ShowDialog<bool>(this);
                }
            }
            finally
            {
                BtnCatchupVat.IsEnabled = true;
            }
        }

        private async void OnNextClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentStep == 1)
                {
                    _currentStep = 2;
                    SwitchStep();
                    await LoadStep2InventoryAsync();
                }
                else if (_currentStep == 2)
                {
                    // A typed stock needs a reason. The wizard stays on step 2 and focus goes to
                    // that field.
                    if (ChkCustomStock.IsChecked == true && string.IsNullOrWhiteSpace(TxtStockMotif.Text))
                    {
                        TxtStockMotif.Focus();
                        return;
                    }
                    _currentStep = 3;
                    SwitchStep();
                    await LoadStep3PreviewAsync();
                }
                else if (_currentStep == 3)
                {
                    _currentStep = 4;
                    SwitchStep();
                    // The confirmation word is cleared, and Next is disabled and relabelled as the
                    // final action.
                    TxtConfirmWord.Text = string.Empty;
                    BtnNext.IsEnabled = false;
                    BtnNext.Content = "CONFIRMER ET CLÔTURER";
                }
                else if (_currentStep == 4)
                {
                    await CloseFiscalYearAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure in any step is logged and shown in the window.
                LoggerService.LogException(ex, "CloseFiscalYearWizardWindow.OnNextClick");
                TxtExecutionError.Text = "Erreur : " + ex.Message;
            }
        }
    }
}
