/*
 * Dashboard commands that send the user elsewhere or open reports, dialogs, a backup and a
 * financial export, all through nullable delegate properties supplied from outside this class.
 * Navigation calls hand over a tab index and an optional filter string. Report commands first try
 * the report callback with the dashboard's current period and, when that callback is missing or
 * returns false, fall back to navigation or a dialog. Detail dialogs turn cached product and
 * sale-line lists into row objects, and the export command packs the current totals into a single
 * snapshot.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Sends index 1 with no filter, so the target page opens unfiltered.
        /// </summary>
        [RelayCommand]
        private void OpenSalesPage()
        {
            NavigateToNavIndexAction?.Invoke(1, null);
        }

        [RelayCommand]
        private void OpenStockPage()
        {
            NavigateToNavIndexAction?.Invoke(0, null);
        }

        [RelayCommand]
        private void OpenPurchasesPage()
        {
            NavigateToNavIndexAction?.Invoke(4, null);
        }

        /// <summary>
        /// Returns false when no report callback is set; otherwise returns whatever the callback
        /// reports, so callers can decide on a fallback.
        /// </summary>
        private async Task<bool> TryOpenReportAsync(string reportId)
        {
            if (OpenReportAsync == null) return false;
            // Only the start and end of the period tuple are used here.
            var (startDate, endDate, _, _, _, _) = CalculatePeriodRanges();
            // Selected indexes 0 to 6 pass through unchanged, and anything else becomes 8; for
            // example, -1 or 7 are both sent as 8.
            int periodIndex = SelectedPeriodIndex >= 0 && SelectedPeriodIndex <= 6 ? SelectedPeriodIndex : 8;
            return await OpenReportAsync(reportId, startDate, endDate, periodIndex);
        }

        [RelayCommand]
        private async Task OpenStockReport()
        {
            // The navigation fallback also runs when the callback exists but returns false.
            if (!await TryOpenReportAsync("S1"))
            {
                NavigateToNavIndexAction?.Invoke(0, null);
            }
        }

        [RelayCommand]
        private async Task OpenReceivablesReport()
        {
            if (!await TryOpenReportAsync("F1"))
            {
                NavigateToNavIndexAction?.Invoke(5, "Avec solde dû");
            }
        }

        [RelayCommand]
        private async Task OpenPayablesReport()
        {
            if (!await TryOpenReportAsync("F2"))
            {
                NavigateToNavIndexAction?.Invoke(4, "À payer");
            }
        }

        [RelayCommand]
        private async Task OpenTopProductsReport()
        {
            if (!await TryOpenReportAsync("V2"))
            {
                // Falls back to the in-dashboard top-products dialog instead of a page change.
                await ShowAllTopProductsAsync();
            }
        }

        [RelayCommand]
        private Task OpenCashFlowReport()
        {
            // No fallback here: the boolean result is discarded, so a false return does nothing
            // visible.
            return TryOpenReportAsync("F3");
        }

        [RelayCommand]
        private void OpenCustomersWithDebt()
        {
            NavigateToNavIndexAction?.Invoke(5, "Avec solde dû");
        }

        [RelayCommand]
        private void OpenStockAlerts()
        {
            NavigateToNavIndexAction?.Invoke(0, "Alerte");
        }

        [RelayCommand]
        private async Task ShowAllTopProductsAsync()
        {
            if (ShowAllTopProductsDialogAsync != null)
            {
                // Passes the full cached list, not a trimmed one, along with the margin permission
                // flag.
                await ShowAllTopProductsDialogAsync(_allTopProducts, CanViewFinancialMargins);
            }
        }

        [RelayCommand]
        private async Task ShowUnreliableMarginProductsAsync()
        {
            // An empty list shows no dialog at all, so the user never gets an empty table.
            if (ShowAlertDetailsDialogAsync != null && _unreliableMarginProducts.Count > 0)
            {
                // Each product becomes an anonymous row with a formatted sale price; Statut is the
                // same literal for every row.
                var items = _unreliableMarginProducts.Select(p => new
                {
                    Nom = p.Name,
                    Reference = p.Reference,
                    Quantite = p.Quantity,
                    PrixVente = AppConfig.FormatAmount(p.Price),
                    Statut = "0 FCFA (Non renseigné)"
                }).ToList();

                await ShowAlertDetailsDialogAsync(
                    "Articles avec marge non fiable",
                    "Ces produits ont été vendus sur la période avec un coût d'achat à 0.",
                    items,
                    "Renseignez le PUMP dans la fiche article pour fiabiliser la marge.");
            }
        }

        [RelayCommand]
        private async Task ShowLossSalesAsync()
        {
            if (ShowAlertDetailsDialogAsync != null && _lossSaleLines.Count > 0)
            {
                // A line without a loaded Sale still gets a row: the reference falls back to "#"
                // plus SaleId and the date to a dash.
                var items = _lossSaleLines.Select(l => new
                {
                    Facture = l.Sale?.FactureReference ?? $"#{l.SaleId}",
                    Date = l.Sale?.FormattedDate ?? "—",
                    Article = l.EffectiveProductName,
                    Qte = l.Quantite,
                    PV_HT = AppConfig.FormatAmount(l.TotalHT),
                    Cout_HT = AppConfig.FormatAmount(l.TotalAchatLigne),
                    Perte = AppConfig.FormatAmount(l.MargeLigne)
                }).ToList();

                // Perte shows MargeLigne formatted as it stands, with no change of sign.
                await ShowAlertDetailsDialogAsync(
                    "Ventes réalisées sous le coût d'achat",
                    "Transactions où le prix de vente HT est inférieur au coût d'achat unitaire.",
                    items,
                    "Vérifiez les remises accordées ou les coûts de revient.");
            }
        }

        [RelayCommand]
        private async Task LaunchBackupNowAsync()
        {
            if (RunBackupNowAsync != null)
            {
                // State below is updated only after the backup callback finishes; if it throws,
                // the date and warning stay as they were.
                await RunBackupNowAsync();
                // The stored text is day/month/year followed by hours and minutes.
                AppConfig.LastBackupDateString = DateTime.Now.ToString("dd/MM/yyyy à HH:mm");
                IsBackupOld = false;
                BackupWarningText = "Sauvegarde effectuée avec succès !";
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Sauvegarde de la base de données terminée avec succès.");
                }
            }
        }

        /// <summary>
        /// False when no user is logged in.
        /// </summary>
        public bool CanViewSupplierDebts => CurrentSession.CurrentUser?.CanAccessSupplierDebts ?? false;

        /// <summary>
        /// Each of these four picks its first hex colour when the inventory is overdue and its
        /// second otherwise.
        /// </summary>
        public string InventoryInfoBg => IsInventoryOverdue ? "#FFF7ED" : "#F8FAFC";
        public string InventoryInfoBorder => IsInventoryOverdue ? "#FED7AA" : "#E2E8F0";
        public string InventoryInfoTitleFg => IsInventoryOverdue ? "#9A3412" : "#334155";
        public string InventoryInfoTextFg => IsInventoryOverdue ? "#C2410C" : "#64748B";

        [RelayCommand]
        private async Task ExportFinancialReportAsync()
        {
            if (ExportFinancialReportCallbackAsync != null)
            {
                // The fifth tuple element supplies the period label shown in the report.
                var (startDate, endDate, _, _, label, _) = CalculatePeriodRanges();
                var currentUser = CurrentSession.CurrentUser;

                // A snapshot of the dashboard's current values, so these must already be loaded
                // for the chosen period. Without a logged-in user, name and role both read
                // "Administrateur".
                var data = new FinancialReportData
                {
                    PeriodLabel = label,
                    DateDebut = startDate,
                    DateEnd = endDate,
                    DateEdition = DateTime.Now,
                    Utilisateur = currentUser?.Nom ?? "Administrateur",
                    RoleUtilisateur = currentUser?.Role ?? "Administrateur",
                    ChiffreAffairesHT = ChiffreAffairesHT,
                    TotalTVA = ChiffreAffairesTVA,
                    ChiffreAffairesTTC = ChiffreAffairesTTC,
                    TotalAvoirsHT = AvoirsHT,
                    TotalAvoirsTTC = AvoirsTTC,
                    NombreVentes = NombreVentes,
                    CoutVentesHT = ChiffreAffairesHT - MargeBruteHT,
                    AchatsRecusHT = AchatsRecusHT,
                    CommandesEnCoursCount = CommandesEnCoursCount,
                    EncaissementsPeriode = EncaissementsPeriode,
                    CreancesClients = CreancesClients,
                    DettesFournisseurs = DettesFournisseurs,
                    DettesEchues = DettesEchues,
                    DepensesPeriodeHT = DepensesPeriodeHT,
                    ResultatEstime = ResultatEstime,
                    ClientsAvecSoldeCount = ClientsAvecSoldeCount,
                    ValeurStockPump = ValeurStockPump,
                    ValeurStockVente = ValeurStockVente,
                    ProduitsEnAlerteCount = ProduitsEnAlerteCount,
                    ProduitsEnRuptureCount = ProduitsEnRuptureCount,
                    TopProducts = _allTopProducts.Take(10).ToList(),
                    PaymentBreakdown = PaymentBreakdown.ToList()
                };

                await ExportFinancialReportCallbackAsync(data);
            }
        }

        [RelayCommand]
        private void OpenDefectiveStock()
        {
            NavigateToNavIndexAction?.Invoke(0, "Défectueux");
        }

        [RelayCommand]
        private void OpenInventories()
        {
            NavigateToNavIndexAction?.Invoke(0, "Inventaires");
        }

        [RelayCommand]
        private void OpenSupplierDebts()
        {
            // Same index and filter as the payables report fallback.
            NavigateToNavIndexAction?.Invoke(4, "À payer");
        }

        [RelayCommand]
        private void OpenExpenses()
        {
            NavigateToNavIndexAction?.Invoke(4, "Dépenses");
        }

    }
}
