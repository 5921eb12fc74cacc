/*
 * A three-step wizard window that creates a fiscal year from a title and start and end dates, and
 * can also import earlier data into it through a catch-up transfer. The _currentStep field decides
 * which step panel and which buttons UpdateStepUI shows. Next and Prev move between steps, and
 * Next checks the step-1 fields before it leaves step 1. Finish writes to the active database
 * through DataService, either with a progress window or without one. Validation and failure
 * messages appear in TxtError.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingWizardWindow : Window
{
    /// <summary>
    /// Runs from 1 to 3 and changes only in OnPrevClick and OnNextClick, which keep it in that
    /// range.
    /// </summary>
    private int _currentStep = 1;

    public AccountingWizardWindow()
    {
        InitializeComponent();
        // The defaults cover the current calendar year, and the catch-up start equals the new
        // year's start, which the check in OnFinishClick allows.
        int currentYear = DateTime.Today.Year;
        TxtFiscalYearTitle.Text = $"Exercice {currentYear}";
        DpFiscalYearStart.SelectedDate = new DateTimeOffset(new DateTime(currentYear, 1, 1));
        DpFiscalYearEnd.SelectedDate = new DateTimeOffset(new DateTime(currentYear, 12, 31));
        DpCatchupStart.SelectedDate = new DateTimeOffset(new DateTime(currentYear, 1, 1));
        UpdateStepUI();
    }

    /// <summary>
    /// Shows one panel per step, and shows Finish instead of Next on the last step. It clears the
    /// error text so an old message does not stay after a step change.
    /// </summary>
    private void UpdateStepUI()
    {
        TxtStepIndicator.Text = $"Étape {_currentStep} sur 3";
        Step1Panel.IsVisible = _currentStep == 1;
        Step2Panel.IsVisible = _currentStep == 2;
        Step3Panel.IsVisible = _currentStep == 3;

        BtnPrev.IsEnabled = _currentStep > 1;
        BtnNext.IsVisible = _currentStep < 3;
        BtnFinish.IsVisible = _currentStep == 3;
        TxtError.Text = string.Empty;
    }

    private void OnPrevClick(object? sender, RoutedEventArgs e)
    {
        if (_currentStep > 1)
        {
            _currentStep--;
            UpdateStepUI();
        }
    }

    /// <summary>
    /// Only step 1 is validated here; step 2 advances without any checks.
    /// </summary>
    private void OnNextClick(object? sender, RoutedEventArgs e)
    {
        if (_currentStep == 1)
        {
            if (string.IsNullOrWhiteSpace(TxtFiscalYearTitle.Text))
            {
                TxtError.Text = "L'intitulé de l'exercice est obligatoire.";
                return;
            }
            if (DpFiscalYearStart.SelectedDate == null || DpFiscalYearEnd.SelectedDate == null)
            {
                TxtError.Text = "Veuillez préciser les dates de début et de fin de l'exercice.";
                return;
            }
            // A start date equal to the end date passes, so a one-day fiscal year is accepted.
            if (DpFiscalYearStart.SelectedDate.Value > DpFiscalYearEnd.SelectedDate.Value)
            {
                TxtError.Text = "La date de début doit être antérieure à la date de fin.";
                return;
            }
        }

        if (_currentStep < 3)
        {
            _currentStep++;
            UpdateStepUI();
        }
    }

    private async void OnFinishClick(object? sender, RoutedEventArgs e)
    {
        // The catch-up dates and progress run only when the import box is checked. Otherwise the
        // wizard only creates the fiscal year and closes.
        if (ChkPerformCatchup.IsChecked == true)
        {
            if (DpCatchupStart.SelectedDate == null)
            {
                TxtError.Text = "La date de début pour l'import des données est obligatoire.";
                return;
            }
            if (DpFiscalYearStart.SelectedDate == null)
            {
                TxtError.Text = "La date de début du nouvel exercice est obligatoire pour le calcul.";
                return;
            }

            DateTime catchupStart = DpCatchupStart.SelectedDate.Value.DateTime;
            DateTime newYearStart = DpFiscalYearStart.SelectedDate.Value.DateTime;
            // The catch-up period ends the day before the new year starts, so a year starting on 1
            // January gives a catch-up end of 31 December of the previous year.
            DateTime catchupEnd = newYearStart.AddDays(-1);

            // The import may start on the new year's first day (the default), not after it.
            if (catchupStart.Date > newYearStart.Date)
            {
                TxtError.Text = "La date de début d'import doit être antérieure au début du nouvel exercice.";
                return;
            }

            // Disabled so the operation cannot start twice while it is awaited. It is re-enabled
            // only on failure, because success closes the window.
            BtnFinish.IsEnabled = false;
            var progressWindow = new ImportProgressWindow();
            progressWindow.Show(this);

            try
            {
                progressWindow.UpdateProgress("Initialisation de l'exercice comptable...", 0.1);
                // The active database of the data folder.
                string dbPath = AppDbContext.DatabasePath;
                using var dataService = new DataService(dbPath);
                int fiscalYearId = await dataService.InitializeFiscalYearAsync(DpFiscalYearStart.SelectedDate.Value.DateTime, DpFiscalYearEnd.SelectedDate.Value.DateTime, TxtFiscalYearTitle.Text ?? string.Empty);
                // The returned id is not used afterward.
                _ = fiscalYearId;

                progressWindow.UpdateProgress("Calcul des journaux de rattrapage...", 0.4);
                bool transferResult = await dataService.PerformCatchupTransferAsync(DpFiscalYearStart.SelectedDate.Value.DateTime, catchupStart, catchupEnd);
                // A false result becomes an exception so that it takes the same catch path as
                // other failures.
                if (!transferResult)
                    throw new InvalidOperationException("Le transfert de rattrapage a échoué.");

                progressWindow.UpdateProgress("Finalisation de l'installation...", 0.85);
                // These delays only keep each progress message visible for a moment.
                await Task.Delay(400);

                progressWindow.UpdateProgress("Installation terminée.", 1.0);
                await Task.Delay(300);
                progressWindow.Close();
                Close();
            }
            catch (Exception ex)
            {
                // The progress window closes before the error is shown in this window.
                progressWindow.Close();
                BtnFinish.IsEnabled = true;
                TxtError.Text = $"Erreur lors de l'opération comptable : {ex.Message}";
            }
        }
        else
        {
            BtnFinish.IsEnabled = false;
            try
            {
                using var dataService = new DataService(AppDbContext.DatabasePath);
                // Unlike the catch-up path, these dates are not checked again here. The
                // null-forgiving operators rely on the step-1 checks in OnNextClick.
                await dataService.InitializeFiscalYearAsync(DpFiscalYearStart.SelectedDate!.Value.DateTime, DpFiscalYearEnd.SelectedDate!.Value.DateTime, TxtFiscalYearTitle.Text ?? string.Empty);
                Close();
            }
            catch (Exception ex)
            {
                BtnFinish.IsEnabled = true;
                TxtError.Text = $"Erreur lors de l'opération comptable : {ex.Message}";
            }
        }
    }
}
