/*
 * Runs the three-step wizard for closing a fiscal year and its final closing action. When the
 * window loads, it reads the year by `_fiscalYearId` into `_fiscalYear` and then shows the step 1
 * checks. `_currentStep` tracks the step: Next loads the following step's data, and Previous only
 * switches panels back. At step 3, Next requires a typed confirmation word and asks
 * `AccountingService` to close the year. It then builds a PDF dossier from that year's statements
 * and its closing and opening entries. A failed PDF is only logged, so the window still closes
 * with `true`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CloseFiscalYearWizardWindow : Window
{
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Exceptions are caught inside `LoadInitialDataAsync`, because this `async void` handler
        // has no caller to report them to.
        await LoadInitialDataAsync();
    }

    private async System.Threading.Tasks.Task LoadInitialDataAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            _fiscalYear = await db.FiscalYears.FindAsync(_fiscalYearId);
            // Disabling Next keeps the wizard from advancing while `_fiscalYear` is null.
            if (_fiscalYear == null)
            {
                TxtWizardTitle.Text = "Exercice introuvable";
                BtnNext.IsEnabled = false;
                return;
            }

            TxtWizardTitle.Text = $"Assistant de clôture — {_fiscalYear.Libelle}";
            TxtWizardSubtitle.Text = $"Période du {_fiscalYear.DateDebut:dd/MM/yyyy} au {_fiscalYear.DateFin:dd/MM/yyyy}. Statut actuel : {_fiscalYear.Statut}.";
            
            await LoadStep1PreChecksAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CloseFiscalYearWizardWindow.LoadInitialDataAsync");
            TxtWizardTitle.Text = "Erreur de chargement";
            TxtWizardSubtitle.Text = ex.Message;
            BtnNext.IsEnabled = false;
        }
    }

    private async void BtnNext_Click(object? sender, RoutedEventArgs e)
    {
        if (_currentStep == 1)
        {
            await LoadStep2InventoryAsync();
            // The step counter changes only after the next step's loader has finished.
            _currentStep = 2;
        }
        else if (_currentStep == 2)
        {
            await LoadStep3PreviewAsync();
            // From step 3 on, Next becomes the closing action and is styled as a danger button;
            // `BtnPrevious_Click` undoes this styling when going back.
            BtnNext.Content = "Générer le dossier & Clôturer ▶";
            BtnNext.Classes.Remove("primary-btn");
            BtnNext.Classes.Add("danger-btn");
            _currentStep = 3;
        }
        else if (_currentStep == 3)
        {
            // `_currentStep` stays at 3: success closes the window, and failure leaves the user
            // here to retry.
            await CloseFiscalYearAsync();
        }
    }

    private void BtnPrevious_Click(object? sender, RoutedEventArgs e)
    {
        // Going back only toggles panel visibility and reloads no data; at step 1 Previous is
        // disabled.
        if (_currentStep == 2)
        {
            Step2Panel.IsVisible = false;
            Step1Panel.IsVisible = true;
            BtnPrevious.IsEnabled = false;
            _currentStep = 1;
        }
        else if (_currentStep == 3)
        {
            Step3Panel.IsVisible = false;
            Step2Panel.IsVisible = true;
            BtnNext.Content = "Suivant ▶";
            BtnNext.Classes.Remove("danger-btn");
            BtnNext.Classes.Add("primary-btn");
            _currentStep = 2;
        }
    }

    private async System.Threading.Tasks.Task CloseFiscalYearAsync()
    {
        if (_fiscalYear == null) return;
        TxtExecutionError.Text = string.Empty;

        // The comparison is exact after trimming, so it is case- and accent-sensitive: "clôturer"
        // or "CLOTURER" is rejected.
        if (TxtConfirmWord.Text?.Trim() != "CLÔTURER")
        {
            TxtExecutionError.Text = "Vous devez taper le mot exact CLÔTURER pour confirmer.";
            return;
        }

        try
        {
            // Both buttons stay disabled while the close runs, so a second click cannot start
            // another one.
            BtnNext.IsEnabled = false;
            BtnPrevious.IsEnabled = false;

            // The typed stock is used only when the box is checked and a value is present.
            // Otherwise the theoretical inventory value is used, or 0 if no inventory was loaded;
            // checked but empty falls back to the theoretical value.
            decimal stockFinal = ChkCustomStock.IsChecked == true && NumCustomStock.Value != null
                ? NumCustomStock.Value.Value
                : (_inventory?.TotalTheoreticalValue ?? 0);

            // A reason is passed only along with a custom stock value.
            string? motifStock = ChkCustomStock.IsChecked == true ? TxtStockMotif.Text?.Trim() : null;
            // Falls back to user id 1 when no one is logged in.
            int userId = CurrentSession.CurrentUser?.Id ?? 1;

            await AccountingService.CloseFiscalYearAsync(_fiscalYear.Id, stockFinal, motifStock, userId);

            // The close is already done at this point, so PDF errors are logged rather than
            // reported as a failed close.
            try
            {
                await using var db = new AppDbContext();
                var incomeStatement = await AccountingService.GetIncomeStatementAsync(_fiscalYear.DateDebut, _fiscalYear.DateFin, existingDb: db);
                var balanceSheet = await AccountingService.GetBalanceSheetAsync(_fiscalYear.DateFin, _fiscalYear.DateDebut, existingDb: db);
                var trialBalance = await AccountingService.GetTrialBalanceAsync(_fiscalYear.Id, _fiscalYear.DateDebut, _fiscalYear.DateFin);
                
                var closingEntries = await db.JournalEntries
                    .Include(e => e.Lines).ThenInclude(l => l.Account)
                    .Where(e => e.FiscalYearId == _fiscalYear.Id && e.Source == "Cloture")
                    .ToListAsync();

                // Opening entries are in journal "AN", dated the day after year end: a year ending
                // 31/12 gives 01/01 of the next year.
                var nextStart = _fiscalYear.DateFin.AddDays(1);
                var initialEntries = await db.JournalEntries
                    .Include(e => e.Lines).ThenInclude(l => l.Account)
                    .Where(e => e.Date == nextStart && e.JournalCode == "AN")
                    .ToListAsync();

                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MonGestionnairePro", "Cloture");
                System.IO.Directory.CreateDirectory(folder);
                // The file is named after the year in which the fiscal year starts.
                string pdfPath = System.IO.Path.Combine(folder, $"Dossier_Cloture_{_fiscalYear.DateDebut.Year}.pdf");

                Services.PdfExportService.GenerateClosingDossierPdf(_fiscalYear, incomeStatement, balanceSheet, trialBalance, closingEntries, initialEntries, pdfPath);
            }
            catch (Exception pdfEx)
            {
                LoggerService.Log("COMPTA_PDF", $"Erreur génération dossier PDF clôture : {pdfEx.Message}");
            }

            Close(true);
        }
        catch (Exception ex)
        {
            // The buttons are re-enabled so the user can correct the input and try again.
            TxtExecutionError.Text = $"Échec de la clôture : {ex.Message}";
            BtnNext.IsEnabled = true;
            BtnPrevious.IsEnabled = true;
        }
    }
}
