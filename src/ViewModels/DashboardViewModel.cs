/*
 * View model behind a dashboard screen, exposing sales, margin, stock, purchase, receivable,
 * payment and alert figures as observable properties, each paired with a ready-to-display text.
 * Building it starts a load at once. The host wires in navigation, dialogs, export and backup
 * through nullable delegates. Permission flags come from the current session user, falling back to
 * fixed values when nobody is signed in. Computed snapshots sit in one static cache shared by
 * every instance, keyed by period text and a data version and dropped after a set lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// The toolkit's source generator turns each [ObservableProperty] field into a public
        /// property that raises change notifications (for example _chiffreAffairesHT becomes
        /// ChiffreAffairesHT), which is why the class is partial; assign the generated property,
        /// not the field, or bound views will not refresh.
        /// </summary>
        [ObservableProperty]
        private bool _isCustomPeriod;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Raw amounts kept beside the matching Formatted/Sub text fields further down; the raw
        /// value and its text are separate fields, so updating one does not update the other.
        /// </summary>
        [ObservableProperty]
        private decimal _chiffreAffairesHT;

        [ObservableProperty]
        private decimal _chiffreAffairesTTC;

        [ObservableProperty]
        private decimal _chiffreAffairesTVA;

        [ObservableProperty]
        private int _nombreVentes;


        [ObservableProperty]
        private decimal _avoirsHT;

        [ObservableProperty]
        private decimal _avoirsTTC;

        [ObservableProperty]
        private bool _hasAvoirsInPeriod;

        [ObservableProperty]
        private bool _hasVariationCA;

        [ObservableProperty]
        private bool _hasSparklineCA;

        [ObservableProperty]
        private decimal _margeBruteHT;

        [ObservableProperty]
        private decimal _tauxMarge;

        [ObservableProperty]
        private bool _hasVariationMarge;

        [ObservableProperty]
        private bool _hasSparklineMarge;

        [ObservableProperty]
        private decimal _panierMoyenHT;

        [ObservableProperty]
        private bool _hasVariationPanier;

        [ObservableProperty]
        private bool _hasSparklinePanier;

        [ObservableProperty]
        private decimal _valeurStockPump;

        [ObservableProperty]
        private decimal _valeurStockVente;

        [ObservableProperty]
        private bool _hasVariationStock;

        [ObservableProperty]
        private bool _hasSparklineStock;

        [ObservableProperty]
        private decimal _achatsRecusHT;

        [ObservableProperty]
        private int _commandesEnCoursCount;

        [ObservableProperty]
        private decimal _creancesClients;

        [ObservableProperty]
        private int _clientsAvecSoldeCount;

        [ObservableProperty]
        private int _produitsEnAlerteCount;

        [ObservableProperty]
        private int _produitsEnRuptureCount;

        [ObservableProperty]
        private decimal _encaissementsPeriode;

        [ObservableProperty]
        private int _reglementsCount;

        [ObservableProperty]
        private int _topSortCriterionIndex;

        [ObservableProperty]
        private int _unreliableMarginCount;

        [ObservableProperty]
        private int _lossSalesCount;

        [ObservableProperty]
        private bool _isBackupOld;

        [ObservableProperty]
        private bool _hasAnyAttentionAlert;

        [ObservableProperty]
        private bool _hasExpiryAlerts;

        /// <summary>
        /// With no signed-in user, the view and export flags fall back to true while the role
        /// checks below fall back to false; for example, with CurrentUser null,
        /// CanViewFinancialMargins is true and IsVendeurRole is false.
        /// </summary>
        public bool CanViewFinancialMargins => Common.CurrentSession.CurrentUser?.CanViewFinancialMargins ?? true;
        public bool CanViewStockValuation => Common.CurrentSession.CurrentUser?.CanViewStockValuation ?? true;

        private async Task LoadExpiryAlertsAsync()
        {
            try
            {
                // Opens a context just for this query and disposes it asynchronously when the
                // method ends, so nothing is shared with other loads.
                await using var db = new Data.AppDbContext();
                var (productsNearCount, valueNear, productsExpiredCount, valueExpired) =
                    await Services.Catalog.LotQueryService.GetAlertsAsync(db, DateTime.Today);

                // Alerts show when either count is above zero; for example, 2 lots near expiry and
                // 0 expired gives 2 > 0, so HasExpiryAlerts is true.
                HasExpiryAlerts = productsNearCount + productsExpiredCount > 0;
                ExpiryAlertsText =
                    $"{productsNearCount} lot(s) bientôt périmé(s) • {productsExpiredCount} périmé(s)";
                // Amounts are put in the sub-text only for users allowed to see stock valuation;
                // others get just the click hint.
                ExpiryAlertsSubText = CanViewStockValuation
                    ? $"Valeur : {Common.AppConfig.FormatAmount(valueNear)} bientôt périmée, {Common.AppConfig.FormatAmount(valueExpired)} périmée. Cliquer pour voir les lots"
                    : "Cliquer pour voir les lots";
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the alert properties keep whatever values
                // they held before this call.
                LoggerService.LogException(ex, "DashboardViewModel.LoadExpiryAlertsAsync");
            }
        }

        /// <summary>
        /// The toolkit generates an OpenExpiriesCommand property from this method for the view to
        /// bind.
        /// </summary>
        [RelayCommand]
        private void OpenExpiries()
        {
            // Does nothing if the host never set the navigation delegate; otherwise passes index 0
            // with the "Péremptions" label.
            NavigateToNavIndexAction?.Invoke(0, "Péremptions");
        }

        public bool CanViewPurchasesMetrics => Common.CurrentSession.CurrentUser?.CanViewPurchasesMetrics ?? true;
        public bool CanViewSalesMetrics => Common.CurrentSession.CurrentUser?.CanViewSalesMetrics ?? true;
        public bool CanExportFinancialReport => Common.CurrentSession.CurrentUser?.CanExportFinancialReport ?? true;
        public bool IsVendeurRole => Common.CurrentSession.CurrentUser?.IsVendeurRole ?? false;
        public bool IsStockRole => Common.CurrentSession.CurrentUser?.IsStockRole ?? false;

        /// <summary>
        /// Callbacks stay null until the code that creates this view model assigns them, so any
        /// caller must null-check before invoking, as OpenExpiries does.
        /// </summary>
        public Func<FinancialReportData, Task>? ExportFinancialReportCallbackAsync { get; set; }
        public Action<int, string>? NavigateToNavIndexAction { get; set; }
        public Func<string, DateTime, DateTime, int, Task<bool>>? OpenReportAsync { get; set; }
        public Func<Task>? RunBackupNowAsync { get; set; }
        public Func<IReadOnlyList<TopProductItem>, bool, Task>? ShowAllTopProductsDialogAsync { get; set; }
        public Func<string, string, IEnumerable, string, Task>? ShowAlertDetailsDialogAsync { get; set; }
        public Func<string, Task>? ShowMessageAsync { get; set; }

        /// <summary>
        /// The default index 3 starts alongside the default labels "Ce mois-ci" and "vs mois
        /// précédent"; they are separate fields, so changing one default does not change the
        /// others.
        /// </summary>
        [ObservableProperty]
        private int _selectedPeriodIndex = 3;

        /// <summary>
        /// The custom range defaults to the 30 days ending at the moment this instance is
        /// constructed, not when the range is first used.
        /// </summary>
        [ObservableProperty]
        private DateTimeOffset? _customStartDate = DateTimeOffset.Now.AddDays(-30);

        [ObservableProperty]
        private DateTimeOffset? _customEndDate = DateTimeOffset.Now;

        [ObservableProperty]
        private string _periodLabel = "Ce mois-ci";

        [ObservableProperty]
        private string _comparisonPeriodLabel = "vs mois précédent";

        /// <summary>
        /// Formatted once at construction with hours and minutes only, so it reads the creation
        /// time until something reassigns it.
        /// </summary>
        [ObservableProperty]
        private string _lastUpdateText = $"Dernière mise à jour : {DateTime.Now:HH:mm}";

        /// <summary>
        /// Starts true, so any content bound to this flag begins in its "sales exist" state until a
        /// load sets otherwise.
        /// </summary>
        [ObservableProperty]
        private bool _hasAnySalesInDatabase = true;

        [ObservableProperty]
        private string _formattedCAHT = "0 FCFA HT";

        [ObservableProperty]
        private string _salesCountText = "0 vente(s) enregistrée(s)";

        [ObservableProperty]
        private string _subTTCText = "TTC : 0 FCFA";

        [ObservableProperty]
        private string _subTVAText = "TVA : 0 FCFA";

        [ObservableProperty]
        private string _subAvoirsText = string.Empty;

        [ObservableProperty]
        private string _variationCAText = string.Empty;

        /// <summary>
        /// Variation badge colors are hex strings; every card starts with the same neutral
        /// background and foreground pair.
        /// </summary>
        [ObservableProperty]
        private string _variationCABg = "#F1F5F9";

        [ObservableProperty]
        private string _variationCAFg = "#475569";

        [ObservableProperty]
        private string _sparklineCAPath = string.Empty;

        [ObservableProperty]
        private string _formattedMargeHT = "0 FCFA HT";

        [ObservableProperty]
        private string _tauxMargeText = "Taux de marge : —";

        [ObservableProperty]
        private string _variationMargeText = string.Empty;

        [ObservableProperty]
        private string _variationMargeBg = "#F1F5F9";

        [ObservableProperty]
        private string _variationMargeFg = "#475569";

        [ObservableProperty]
        private string _sparklineMargePath = string.Empty;

        [ObservableProperty]
        private string _formattedPanierMoyen = "0 FCFA HT";

        [ObservableProperty]
        private string _variationPanierText = string.Empty;

        [ObservableProperty]
        private string _variationPanierBg = "#F1F5F9";

        [ObservableProperty]
        private string _variationPanierFg = "#475569";

        [ObservableProperty]
        private string _sparklinePanierPath = string.Empty;

        [ObservableProperty]
        private string _formattedValeurStockPump = "0 FCFA";

        [ObservableProperty]
        private string _valeurVentePotentielleText = "Valeur de vente potentielle : 0 FCFA HT";

        [ObservableProperty]
        private string _variationStockText = string.Empty;

        [ObservableProperty]
        private string _variationStockBg = "#F1F5F9";

        [ObservableProperty]
        private string _variationStockFg = "#475569";

        [ObservableProperty]
        private string _sparklineStockPath = string.Empty;

        [ObservableProperty]
        private string _formattedAchatsRecus = "0 FCFA HT";

        [ObservableProperty]
        private string _achatsSubText = "0 commande(s) en cours";

        [ObservableProperty]
        private string _formattedCreancesClients = "0 FCFA";

        [ObservableProperty]
        private string _creancesSubText = "0 client(s) concerné(s)";

        [ObservableProperty]
        private string _stockAlertsText = "0 en alerte • 0 en rupture";

        [ObservableProperty]
        private string _formattedEncaissements = "0 FCFA";

        [ObservableProperty]
        private string _encaissementsSubText = "0 règlement(s) encaissé(s)";

        /// <summary>
        /// These collections are get-only, so updates must change their contents in place; bindings
        /// keep the same instance.
        /// </summary>
        public ObservableCollection<Common.ChartDataPoint> EvolutionDataPoints { get; } = new();
        public ObservableCollection<TopProductItem> TopProducts { get; } = new();
        /// <summary>
        /// A private list held apart from the bound TopProducts collection; it raises no
        /// notifications, so nothing in the view follows changes to it.
        /// </summary>
        private List<TopProductItem> _allTopProducts = new();
        public ObservableCollection<PaymentMethodSummary> PaymentBreakdown { get; } = new();
        public ObservableCollection<Common.DonutSlice> DonutSlices { get; } = new();

        [ObservableProperty]
        private string _donutTotalText = "0 FCFA";

        [ObservableProperty]
        private string _donutPercentage = "0%";

        [ObservableProperty]
        private string _donutMethodName = "Espèces";

        public ObservableCollection<RecentTransactionItem> RecentTransactions { get; } = new();
        public ObservableCollection<Product> CriticalStockProducts { get; } = new();
        /// <summary>
        /// Plain lists with no change notification, unlike the observable collections above, so no
        /// view binds to them directly.
        /// </summary>
        private List<Product> _unreliableMarginProducts = new();
        private List<SaleLine> _lossSaleLines = new();

        /// <summary>
        /// Default warning text shown while IsBackupOld is false until set; the "7 jours" in the
        /// text is literal and not tied to any shown constant.
        /// </summary>
        [ObservableProperty]
        private string _backupWarningText = "La dernière sauvegarde date de plus de 7 jours.";

        [ObservableProperty]
        private string _expiryAlertsText = string.Empty;

        [ObservableProperty]
        private string _expiryAlertsSubText = string.Empty;

        /// <summary>
        /// Built with both constructor arguments null and exposed read-only, so the same instance
        /// lives as long as this view model.
        /// </summary>
        public SupportInvitationViewModel SupportInvitation { get; } = new(null, null);

        [ObservableProperty]
        private string _formattedDettesFournisseurs = "0 FCFA";

        [ObservableProperty]
        private string _dettesFournisseursSubText = "Aucune dette échue";

        [ObservableProperty]
        private decimal _dettesFournisseurs;

        [ObservableProperty]
        private decimal _dettesEchues;

        [ObservableProperty]
        private string _formattedDepensesPeriode = "0 FCFA";

        [ObservableProperty]
        private decimal _depensesPeriodeHT;

        [ObservableProperty]
        private string _formattedResultatEstime = "0 FCFA";

        [ObservableProperty]
        private string _resultatEstimeColor = "#15803D";

        [ObservableProperty]
        private decimal _resultatEstime;

        [ObservableProperty]
        private string _overdueDebtsText = string.Empty;

        [ObservableProperty]
        private string _doublePaymentsText = string.Empty;

        [ObservableProperty]
        private bool _hasOverdueDebts;

        [ObservableProperty]
        private bool _hasDoublePayments;

        [ObservableProperty]
        private string _defectiveStockText = string.Empty;

        [ObservableProperty]
        private bool _hasDefectiveStock;

        /// <summary>
        /// Being const, its value is copied into any assembly that reads it at compile time, so
        /// changing it needs those callers rebuilt.
        /// </summary>
        public const int InventoryAlertDays = 90;

        [ObservableProperty]
        private bool _showInventoryInfo;

        [ObservableProperty]
        private bool _isInventoryOverdue;

        [ObservableProperty]
        private string _inventoryInfoTitle = string.Empty;

        [ObservableProperty]
        private string _inventoryInfoText = string.Empty;

        [ObservableProperty]
        private string _missingSerialsText = string.Empty;

        [ObservableProperty]
        private bool _hasMissingSerials;

        /// <summary>
        /// Starts the dashboard load from the constructor; the constructor does not wait on it, so
        /// properties may still hold their defaults right after construction.
        /// </summary>
        public DashboardViewModel()
        {
            LoadDashboardAsync();
        }

        /// <summary>
        /// The toolkit generates a LoadDashboardCommand from this method, giving the view a refresh
        /// action that runs the same load as the constructor.
        /// </summary>
        [RelayCommand]
        public void LoadDashboard()
        {
            LoadDashboardAsync();
        }

        private bool _reloadRequested;

        /// <summary>
        /// Static, so one entry is shared by every DashboardViewModel instance; opening a second
        /// dashboard can reuse the snapshot the first one stored.
        /// </summary>
        private static SnapshotCacheEntry? _snapshotCache;

        /// <summary>
        /// Renvoie un snapshot calculé précédemment si le cache global est encore valide
        /// (même clé de période ET même version de données, cf. <see cref="SnapshotCacheLifetime"/>).
        /// Retourne null si absent/expiré/autre période : <see cref="_snapshotCache"/> ne contient
        /// qu'une seule entrée, remplacée à chaque nouveau calcul.
        /// </summary>
        private static DashboardDataSnapshot? TryGetCachedSnapshot(string key, long version)
        {
            // Reads the shared field once into a local so the key, version, age checks and the
            // returned snapshot all come from the same entry even if another thread replaces it
            // meanwhile.
            var cached = _snapshotCache;
            if (cached is null || cached.Key != key || cached.Version != version)
                return null;
            // The comparison is >=, so an entry stored at time T is already rejected at exactly T
            // plus SnapshotCacheLifetime; UTC is used so clock-offset changes do not shift the
            // age.
            if (DateTime.UtcNow - cached.StoredAtUtc >= SnapshotCacheLifetime)
                return null;
            return cached.Snapshot;
        }

        /// <summary>
        /// Builds a fresh entry stamped with the current UTC time and swaps the field reference in
        /// one assignment, so a reader sees either the old entry or the new one whole, never a mix
        /// of their fields.
        /// </summary>
        private static void StoreSnapshot(string key, long version, DashboardDataSnapshot snapshot) =>
            _snapshotCache = new SnapshotCacheEntry(key, version, DateTime.UtcNow, snapshot);

        /// <summary>
        /// Invalide explicitement le cache (toutes périodes).
        /// </summary>
        public static void InvalidateSnapshotCache() => _snapshotCache = null;
    }
}
