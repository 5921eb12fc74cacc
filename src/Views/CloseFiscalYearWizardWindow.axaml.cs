/*
 * Runs a four-step fiscal-year closing wizard, where a step counter decides which of four panels
 * and tab highlights are shown. Step 1 asks AccountingService for the pre-closing checks and
 * colours a status banner red or green. It offers a VAT catch-up button when monthly liquidations
 * are missing, and that button reruns the checks afterwards. Step 2 values stock as of the fiscal
 * year's end date, then reads the last validated inventory count and turns its age and any later
 * movements into a warning. Calculation results are kept in fields shared across steps, and
 * colours come from theme resources with hex fallbacks.
 */
using Avalonia;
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
    /// <summary>
    /// Assistant de Clôture d'Exercice (4 étapes : Contrôles -> Inventaire -> Écritures -> Réouverture).
    /// </summary>
    public partial class CloseFiscalYearWizardWindow : Window
    {
        /// <summary>
        /// Identifier passed to the pre-check and VAT catch-up calls; the parameterless constructor
        /// sets it to 0.
        /// </summary>
        private readonly int _fiscalYearId;
        /// <summary>
        /// Only its DateFin is read here, as the stock valuation date; while it is null, a null
        /// date is passed instead.
        /// </summary>
        private FiscalYear? _fiscalYear;

        // Variables d'état de l'assistant
        private int _currentStep = 1;

        // Résultats des calculs en mémoire
        private ClosingPreCheckResult? _preCheck;
        private ClosingInventoryResult? _inventory;
        private ClosingEntriesPreview? _preview;

        /// <summary>
        /// Chains to the main constructor with fiscal year id 0.
        /// </summary>
        public CloseFiscalYearWizardWindow() : this(0) { }

        public CloseFiscalYearWizardWindow(int fiscalYearId)
        {
            // Must run before the handlers below, which reference named controls created by the
            // XAML load.
            InitializeComponent();
            _fiscalYearId = fiscalYearId;

            // Gérer l'affichage de la quantité physique réelle de stock
            ChkCustomStock.IsCheckedChanged += (s, e) => {
                // A null or indeterminate check state hides the manual stock input, just as
                // unchecked does.
                SpCustomStockInput.IsVisible = ChkCustomStock.IsChecked == true;
            };

            // Réactiver le bouton suivant dynamiquement lors de la saisie du mot de confirmation
            TxtConfirmWord.KeyUp += (s, e) => {
                // The typed word only gates Next on step 4. It is trimmed but otherwise compared
                // exactly, so "CLÔTURER " enables Next while "clôturer" or "CLOTURER" keep it
                // disabled.
                if (_currentStep == 4)
                    BtnNext.IsEnabled = TxtConfirmWord.Text?.Trim() == "CLÔTURER";
            };

            // Started without awaiting, so the constructor returns and the window can show before
            // the data arrives.
            _ = LoadInitialDataAsync();
        }

        // Le pinceau de l'assistant suit le thème actif (palette partagée via DynamicResource)
        // plutôt qu'une couleur en dur, pour rester lisible en clair comme en sombre.
        private Avalonia.Media.IBrush ResolveBrush(string key, string fallbackHex)
        {
            // Looks the key up for the current theme variant; a resource that exists but is not a
            // brush also falls back to the hex colour.
            if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is Avalonia.Media.IBrush brush)
                return brush;
            return Avalonia.Media.Brush.Parse(fallbackHex);
        }

        // STEP 1 : CONTRÔLES PRÉ-CLÔTURE
        private async System.Threading.Tasks.Task LoadStep1PreChecksAsync()
        {
            try
            {
                // Replaces any previous result, which is how a rerun after the VAT catch-up
                // refreshes the banner and button.
                _preCheck = await AccountingService.GetClosingPreChecksAsync(_fiscalYearId, null);

                if (_preCheck.HasBlockingErrors)
                {
                    BrdPrecheckStatus.Background = ResolveBrush("DangerBg", "#FEE2E2");
                    TxtPrecheckTitle.Text = "Anomalies bloquantes détectées";
                    TxtPrecheckTitle.Foreground = ResolveBrush("DangerFg", "#B91C1C");
                    TxtPrecheckDetails.Text = "Certains contrôles comptables ne sont pas équilibrés. Corrigez-les avant de pouvoir clôturer.";
                }
                else
                {
                    BrdPrecheckStatus.Background = ResolveBrush("SuccessBg", "#DCFCE7");
                    TxtPrecheckTitle.Text = "✓ Tous les contrôles de cohérence sont validés";
                    TxtPrecheckTitle.Foreground = ResolveBrush("SuccessFg", "#166534");
                    TxtPrecheckDetails.Text = "Tous les journaux et schémas d'écritures sont équilibrés selon le SYSCOHADA.";
                }

                // When there are no warnings, only the warnings panel is hidden and the catch-up
                // button's own visibility is left unchanged.
                if (_preCheck.Warnings.Count > 0)
                {
                    SpWarnings.IsVisible = true;
                    LbWarnings.ItemsSource = _preCheck.Warnings;
                    BtnCatchupVat.IsVisible = _preCheck.MissingVatLiquidationsCount > 0;
                }
                else
                {
                    SpWarnings.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
                // On failure the banner colours and title keep their previous values; only the
                // details text changes.
                TxtPrecheckDetails.Text = "Erreur lors de la vérification : " + ex.Message;
            }
        }

        // STEP 2 : INVENTAIRE PHYSIQUE
        private async System.Threading.Tasks.Task LoadStep2InventoryAsync()
        {
            try
            {
                // Values stock at the fiscal year's end date, or with a null date if the fiscal
                // year has not been loaded yet.
                _inventory = await AccountingService.GetClosingInventoryAsync(null, valueDate: _fiscalYear?.DateFin);

                TxtStockTheorique.Text = AppConfig.FormatAmount(_inventory.TotalTheoreticalValue) + " FCFA";
                // When no valuation date comes back, the explanatory line is left empty.
                TxtStockValeurAu.Text = _inventory.ValeurAu.HasValue
                    ? $"Quantités et coûts moyens au {_inventory.ValeurAu.Value:dd/MM/yyyy}, reconstitués à partir des mouvements de stock (articles archivés compris)."
                    : string.Empty;
                // Warnings are joined into one line separated by spaces, and the text block is
                // hidden when the list is empty.
                TxtStockWarnings.Text = string.Join(" ", _inventory.Warnings);
                TxtStockWarnings.IsVisible = _inventory.Warnings.Count > 0;

                // Pre-fills the manual stock amount with the computed value, so ticking the custom
                // stock option starts from that figure.
                NumCustomStock.Value = _inventory.TotalTheoreticalValue;
                DgStockProducts.ItemsSource = _inventory.Products;

                // Runs only after the valuation succeeded; if it throws, the same catch reports
                // the error under the inventory label.
                await LoadLastInventoryAsync();
            }
            catch (Exception ex) { TxtExecutionError.Text = "Erreur inventaire : " + ex.Message; }
        }

        private async System.Threading.Tasks.Task LoadLastInventoryAsync()
        {
            // A dedicated context is disposed when this method ends.
            await using var db = new AppDbContext();
            var info = await InventoryService.GetLastValidatedAsync(db);
            var warnings = new List<string>();

            if (!info.Exists)
            {
                TxtLastInventory.Text = "Aucun inventaire n'a jamais été validé.";
                warnings.Add("La valeur du stock final n'a été confirmée par aucun comptage physique.");
            }
            else
            {
                // Count and Date are dereferenced with ! because Exists is true on this branch.
                TxtLastInventory.Text = $"{info.Count!.Numero} validé le {AppConfig.FormatDate(info.Date!.Value)} " +
                                        $"(il y a {info.DaysAgo} jour(s)) — valeur nette de ses écarts : {AppConfig.FormatAmount(info.ValeurEcarts)}.";
                // The test is strict: a count done 30 days ago gives no warning, while one done 31
                // days ago does.
                if (info.DaysAgo > 30)
                    warnings.Add("Cet inventaire date de plus de 30 jours.");
                if (info.MouvementsDepuis > 0)
                {
                    // A positive net quantity gets an explicit plus sign, so a net of 5 shows as
                    // "+" followed by the formatted 5, while a negative value keeps its own sign.
                    var sens = info.QuantiteNetteDepuis > 0 ? $"+{Qty.Format(info.QuantiteNetteDepuis)}" : Qty.Format(info.QuantiteNetteDepuis);
                    warnings.Add($"{info.MouvementsDepuis} mouvement(s) de vente ou de réception depuis sa validation (quantité nette : {sens}).");
                }
            }

            // The text is always built, but it is only shown, and the border only switches to
            // warning colours, when at least one warning exists.
            var alerte = warnings.Count > 0;
            TxtLastInventoryWarning.Text = "Attention : " + string.Join(" ", warnings);
            TxtLastInventoryWarning.IsVisible = alerte;
            BrdLastInventory.Background = alerte ? ResolveBrush("WarningBg", "#FEF3C7") : ResolveBrush("SurfaceSubtle", "#EBF0F6");
            BrdLastInventory.BorderBrush = alerte ? ResolveBrush("WarningBorder", "#FCD34D") : ResolveBrush("BorderSubtle", "#D8E1EC");
        }

        // --- ÉVÉNEMENTS ---
        private async void OnCatchupVatClick(object sender, RoutedEventArgs e)
        {
            // Disabled while the catch-up runs so that a second click cannot start it again.
            BtnCatchupVat.IsEnabled = false;
            BtnCatchupVat.Content = "Liquidation en cours...";
            try
            {
                await AccountingService.CatchupMissingVatLiquidationsAsync(_fiscalYearId);
                // Rerunning the checks updates the banner and hides the button once no liquidation
                // is missing.
                await LoadStep1PreChecksAsync(); // Recalculer les contrôles
            }
            catch (Exception ex) { TxtExecutionError.Text = "Erreur rattrapage TVA : " + ex.Message; }
            finally
            {
                // Runs even after a failure, so the button always returns to a clickable state
                // with its original label.
                BtnCatchupVat.IsEnabled = true;
                BtnCatchupVat.Content = "⚡ Liquider les mois manquants";
            }
        }

        private void OnPreviousClick(object sender, RoutedEventArgs e)
        {
            // Step 1 is the lower bound, so clicking Previous there does nothing.
            if (_currentStep > 1)
            {
                _currentStep--;
                SwitchStep();

                // Restores the Next label and re-enables it, undoing the confirmation-word gating
                // that applies on step 4.
                if (_currentStep < 4)
                {
                    BtnNext.Content = "Suivant →";
                    BtnNext.IsEnabled = true;
                }
            }
        }

        private void SwitchStep()
        {
            TxtStepIndicator.Text = $"Étape {_currentStep} sur 4";
            // Exactly one panel is visible for each step value from 1 to 4.
            Step1Panel.IsVisible = (_currentStep == 1);
            Step2Panel.IsVisible = (_currentStep == 2);
            Step3Panel.IsVisible = (_currentStep == 3);
            Step4Panel.IsVisible = (_currentStep == 4);
            BtnPrevious.IsEnabled = (_currentStep > 1);

            // Update tabs style
            TxtStep1Tab.Foreground = _currentStep == 1 ? Avalonia.Media.Brush.Parse("#2563EB") : Avalonia.Media.Brush.Parse("#94A3B8");
            // Tab colours are fixed hex values and do not follow the theme, unlike the banners.
            TxtStep2Tab.Foreground = _currentStep == 2 ? Avalonia.Media.Brush.Parse("#2563EB") : Avalonia.Media.Brush.Parse("#94A3B8");
            TxtStep3Tab.Foreground = _currentStep == 3 ? Avalonia.Media.Brush.Parse("#2563EB") : Avalonia.Media.Brush.Parse("#94A3B8");
            TxtStep4Tab.Foreground = _currentStep == 4 ? Avalonia.Media.Brush.Parse("#2563EB") : Avalonia.Media.Brush.Parse("#94A3B8");
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Passes false as the dialog result, which a caller awaiting ShowDialog receives.
            this.Close(false);
        }
    }
}
