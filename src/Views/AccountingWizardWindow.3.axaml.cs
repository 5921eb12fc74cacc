/*
 * Runs the wizard's finish step: it creates a fiscal year from the form unless one with the same
 * title exists, saves the chosen accounting options as a JSON user preference, optionally
 * backfills the ledger from a chosen date, and closes the window with true. Any exception is shown
 * in TxtError instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;
using System.Linq;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingWizardWindow : Window
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Being async void, this handler must catch its own exceptions, which the try block does.
    /// </summary>
    private async void OnFinish(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole run and is re-enabled only on error, so repeated
        // clicks cannot start a second run.
        BtnFinish.IsEnabled = false;
        TxtError.Text = string.Empty;

        try
        {
            await using var db = new AppDbContext();

            // 1. Création de l'exercice
            var title = TxtFiscalYearTitle.Text?.Trim() ?? $"Exercice {DateTime.Today.Year}";
            // An unpicked start date becomes January 1 of the current year, and an unpicked end
            // date becomes December 31.
            var startDate = DpFiscalYearStart.SelectedDate?.DateTime.Date ?? new DateTime(DateTime.Today.Year, 1, 1);
            var endDate = DpFiscalYearEnd.SelectedDate?.DateTime.Date ?? new DateTime(DateTime.Today.Year, 12, 31);

            // Matching is by title only, so an existing year keeps its own dates even if the
            // form's dates differ.
            var exists = await db.FiscalYears.FirstOrDefaultAsync(f => f.Libelle == title);
            if (exists == null)
            {
                var fy = new FiscalYear
                {
                    Libelle = title,
                    DateDebut = startDate,
                    DateFin = endDate,
                    Statut = "Ouvert"
                };
                db.FiscalYears.Add(fy);
                // This save is not undone if a later step throws.
                await db.SaveChangesAsync();
                LoggerService.Log("COMPTA", $"Assistant : Création de l'exercice [{fy.Libelle}] du {fy.DateDebut:dd/MM/yyyy} au {fy.DateFin:dd/MM/yyyy}");
            }

            // 2. Mise à jour des paramètres (AccountingConfig)
            var config = new AccountingConfigModel
            {
                AutoJournal = ChkAutoJournal.IsChecked == true,
                PrimaryAlert = ChkPrimaryAlert.IsChecked == true,
                LettrageAuto = ChkLettrageAuto.IsChecked == true,
                AmortissementAuto = ChkAmortissementAuto.IsChecked == true,
                OpenDefaultTab = CbOpenTab.SelectedIndex == 1 ? "Grand Livre" : "Journal Comptable"
            };
            // Index 1 of CbOpenTab maps to "Grand Livre"; any other index maps to "Journal
            // Comptable".
            AppResourceManager.SaveUserPreference("AccountingConfig", JsonSerializer.Serialize(config));

            // 3. Déclenchement immédiat (Catch-up)
            if (ChkPerformCatchup.IsChecked == true)
            {
                // Without a catch-up date, the backfill starts at the fiscal year start.
                var startDateLedger = DpCatchupStart.SelectedDate?.DateTime.Date ?? startDate;
                // User id 1 is used when there is no session user.
                int uId = CurrentSession.CurrentUser?.Id ?? 1;

                await AccountingService.BackfillFromDateAsync(startDateLedger, uId, null);
            }

            // Passing true lets a dialog caller see that the wizard completed.
            this.Close(true);
        }
        catch (Exception ex)
        {
            // An inner exception's message is appended in parentheses.
            var innerMsg = ex.InnerException != null ? $" ({ex.InnerException.Message})" : "";
            TxtError.Text = $"Erreur : {ex.Message}{innerMsg}";
            BtnFinish.IsEnabled = true;
        }
    }
}
