/*
 * Shows the result of an accounting consistency audit over a date period. The window defaults to
 * the period from January 1 of the current year to today, or uses a caller-supplied period, and
 * runs the audit once it has loaded. RunAuditAsync is the single path that fills the view: it asks
 * AccountingService for a ConsistencyCheckResult, maps its items into display rows and colours the
 * global status banner. The refresh and post-missing buttons both end by calling RunAuditAsync
 * again, so the view always reflects the latest audit.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fenêtre d'affichage du résultat du contrôle de cohérence comptable.
    /// </summary>
    public partial class AccountingConsistencyWindow : Window
    {
        /// <summary>
        /// Period sent to the audit and to the backfill; both handlers read these fields at click
        /// time.
        /// </summary>
        private DateTime _startDate;
        private DateTime _endDate;

        public AccountingConsistencyWindow()
        {
            InitializeComponent();

            DateTime today = DateTime.Today;
            _startDate = new DateTime(today.Year, 1, 1);
            _endDate = today;

            // The handler is an async lambda, so any exception from the audit is caught and logged
            // here rather than left to escape the event.
            Loaded += async (s, e) =>
            {
                try
                {
                    await RunAuditAsync();
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "AccountingConsistencyWindow.Loaded");
                }
            };
        }

        /// <summary>
        /// Chaining to this() subscribes the Loaded handler first; the given dates then overwrite
        /// the defaults before Loaded fires, so the first audit uses them.
        /// </summary>
        public AccountingConsistencyWindow(DateTime start, DateTime end) : this()
        {
            _startDate = start;
            _endDate = end;
        }

        private async Task RunAuditAsync()
        {
            // Affiche la période auditée dans le sous-titre
            TxtSubtitle.Text = $"Période auditée : du {AppConfig.FormatDate(_startDate)} au {AppConfig.FormatDate(_endDate)}";

            ConsistencyCheckResult result = await AccountingService.CheckConsistencyAsync(_startDate, _endDate);

            // Conforming items get a fixed zero-gap text whatever item.Ecart holds; only
            // non-conforming items display the computed gap.
            var displayItems = result.Items.Select(item => new ConsistencyItemDisplay
            {
                Titre = item.Titre,
                Description = item.Description,
                IsConforme = item.IsConforme,
                ValeurComptableDisplay = $"{item.LibelleComptable} : {item.ValeurComptable}",
                ValeurMetierDisplay = $"{item.LibelleMetier} : {item.ValeurMetier}",
                EcartDisplay = item.IsConforme ? "Écart nul (0 FCFA)" : $"Écart : {item.Ecart}"
            }).ToList();

            IcCheckItems.ItemsSource = displayItems;

            // Theme brushes are looked up by key, with hard-coded hex colours used when the theme
            // does not define them.
            if (result.GlobalConforme)
            {
                BrdGlobalStatus.Background = GetThemeBrush("SuccessBg", "#DCFCE7");
                TxtGlobalIcon.Text = "✓";
                TxtGlobalIcon.Foreground = GetThemeBrush("SuccessFg", "#166534");
                TxtGlobalMessage.Text = "Tous les contrôles sont conformes. Votre comptabilité est parfaitement cohérente avec les opérations métiers.";
                TxtGlobalMessage.Foreground = GetThemeBrush("SuccessFg", "#166534");
                BrdMissingOperations.IsVisible = false;
            }
            else
            {
                BrdGlobalStatus.Background = GetThemeBrush("DangerBg", "#FEE2E2");
                TxtGlobalIcon.Text = "✗";
                TxtGlobalIcon.Foreground = GetThemeBrush("DangerFg", "#B91C1C");
                TxtGlobalMessage.Text = "Des écarts ou des opérations non comptabilisées ont été détectés.";
                TxtGlobalMessage.Foreground = GetThemeBrush("DangerFg", "#B91C1C");

                // The missing-operations panel can only appear when the global check fails and at
                // least one operation has no entry; every other path hides it.
                if (result.MissingOperationsCount > 0)
                {
                    BrdMissingOperations.IsVisible = true;
                    TxtMissingDetails.Text = $"{result.MissingOperationsCount} opération(s) (ventes, paiements, réceptions ou mouvements) n'ont pas encore généré d'écriture.";
                }
                else
                {
                    BrdMissingOperations.IsVisible = false;
                }
            }
        }

        private async void OnRefreshAuditClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                await RunAuditAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AccountingConsistencyWindow.OnRefreshAuditClick");
            }
        }

        private async void OnPostMissingClick(object? sender, RoutedEventArgs e)
        {
            // Disabling the button while the backfill runs prevents a second concurrent run; the
            // finally block always re-enables it and restores its label.
            BtnPostMissing.IsEnabled = false;
            BtnPostMissing.Content = "Comptabilisation en cours...";

            // The backfill starts from _startDate only, and uses user id 1 when no user is logged
            // into CurrentSession.
            try
            {
                // Déclenche le rattrapage de la période courante
                int count = await AccountingService.BackfillFromDateAsync(_startDate, CurrentSession.CurrentUser?.Id ?? 1);

                // Rafraîchit l'audit immédiatement
                await RunAuditAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AccountingConsistencyWindow.OnPostMissingClick");
                // The exception message is shown in a modal dialog; awaiting it keeps the button
                // disabled until the dialog closes.
                var dialog = new ConfirmDialog("La comptabilisation des opérations manquantes a échoué : " + ex.Message, true);
                await dialog.ShowDialog<bool>(this);
            }
            finally
            {
                BtnPostMissing.IsEnabled = true;
                BtnPostMissing.Content = "Comptabiliser les opérations manquantes";
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// TryFindResource searches with the window's current theme variant, so light and dark
        /// themes can supply different brushes under the same key.
        /// </summary>
        private IBrush GetThemeBrush(string key, string fallbackHex)
        {
            if (this.TryFindResource(key, ActualThemeVariant, out var val) && val is IBrush brush)
                return brush;
            return Brush.Parse(fallbackHex);
        }
    }
}
