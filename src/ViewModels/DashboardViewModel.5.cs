using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Helpers;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        // --- GESTION DES ALERTES (DOUBLONS DE PAIEMENT) ---
        [ObservableProperty] private bool _hasDoublePayments = false;
        /// <summary>
        /// Alert text fields stay null until a load fills them; the paired boolean decides whether
        /// the alert is shown at all.
        /// </summary>
        [ObservableProperty] private string _doublePaymentsText;

        // --- GESTION DES ALERTES STOCK (DÉFECTUEUX, INVENTAIRE, NUMÉROS DE SÉRIE) ---
        [ObservableProperty] private bool _hasDefectiveStock = false;
        [ObservableProperty] private string _defectiveStockText;
        [ObservableProperty] private bool _showInventoryInfo = false;
        /// <summary>
        /// Besides showing the inventory alert, this flag drives the banner's background, border
        /// and text colours.
        /// </summary>
        [ObservableProperty] private bool _isInventoryOverdue = false;
        [ObservableProperty] private string _inventoryInfoTitle;
        [ObservableProperty] private string _inventoryInfoText;
        [ObservableProperty] private bool _hasMissingSerials = false;
        [ObservableProperty] private string _missingSerialsText;

        // --- CACHE DES DONNÉES DU TABLEAU DE BORD ---
        private static readonly TimeSpan SnapshotCacheLifetime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Holds every figure one dashboard load produces, so a whole load can be stored and reused
        /// as one unit. The collections start empty rather than null, so consumers can enumerate
        /// them even when a query returned nothing.
        /// </summary>
        private sealed class DashboardDataSnapshot
        {
            public bool AnySalesInDb { get; set; }
            public decimal CaHT { get; set; }
            public decimal CaTTC { get; set; }
            public decimal CaTVA { get; set; }
            public int CountSales { get; set; }
            public decimal CostHT { get; set; }
            public decimal PrevCAHT { get; set; }
            public decimal PrevCostHT { get; set; }
            public int PrevCountSales { get; set; }
            public decimal AchatsRecusHT { get; set; }
            public int PendingOrdersCount { get; set; }
            public decimal DefectiveUnits { get; set; }
            public decimal DefectiveValue { get; set; }
            public DateTime? LastInventoryDate { get; set; }
            public int MissingSerials { get; set; }
            public decimal DettesFournisseurs { get; set; }
            public decimal DettesEchues { get; set; }
            public int DettesEchuesCount { get; set; }
            public decimal DoublePaymentTotal { get; set; }
            public decimal DepensesPeriodeHT { get; set; }
            public decimal CreancesTotal { get; set; }
            public int ClientsDebiteursCount { get; set; }
            public decimal ValStockPump { get; set; }
            public decimal ValStockVente { get; set; }
            public int AlerteStockCount { get; set; }
            public int RuptureStockCount { get; set; }
            public decimal EncaissementsPeriode { get; set; }
            public int ReglementsCount { get; set; }
            public decimal AvoirsHT { get; set; }
            public decimal AvoirsTTC { get; set; }
            public bool BackupOld { get; set; }
            public Dictionary<DateTime, decimal> DailySales { get; set; } = new Dictionary<DateTime, decimal>();
            public Dictionary<DateTime, decimal> DailyMargin { get; set; } = new Dictionary<DateTime, decimal>();
            public string DoublePaymentSummary { get; set; } = string.Empty;
            public List<Product> CriticalProducts { get; set; } = new List<Product>();
            public List<PaymentMethodSummary> PaymentBreakdownList { get; set; } = new List<PaymentMethodSummary>();
            public List<TopProductItem> TopList { get; set; } = new List<TopProductItem>();
            public List<Product> UnreliableList { get; set; } = new List<Product>();
            public List<SaleLine> LossList { get; set; } = new List<SaleLine>();
            public List<RecentTransactionItem> RecentTransactionsList { get; set; } = new List<RecentTransactionItem>();
            public List<Mon_Gestionnaire_Pro.Common.ChartDataPoint> ChartPoints { get; set; } = new List<Mon_Gestionnaire_Pro.Common.ChartDataPoint>();
            public string BackupText { get; set; } = string.Empty;
        }

        private sealed partial record SnapshotCacheEntry(string Key, long Version, DateTime StoredAtUtc, DashboardDataSnapshot Snapshot);

        /// <summary>
        /// Index 7 is the custom period; the flag shows the date pickers, and any other index hides
        /// them again before the figures are reloaded for the new period.
        /// </summary>
        partial void OnSelectedPeriodIndexChanged(int value)
        {
            // S'il sélectionne "Personnalisé" (index 7), on affiche les calendriers
            IsCustomPeriod = (value == 7);

            // Et on recalcule les chiffres illico
            LoadDashboardAsync();
        }

        partial void OnCustomStartDateChanged(DateTimeOffset? value)
        {
            // A date change only triggers a reload while the custom period is selected; with any
            // preset period the stored dates are ignored, so editing them must not refetch.
            if (SelectedPeriodIndex == 7) LoadDashboardAsync();
        }

        partial void OnCustomEndDateChanged(DateTimeOffset? value)
        {
            // Same rule as the start date: the end date matters only under the custom period, so
            // changes made under a preset period cause no reload.
            if (SelectedPeriodIndex == 7) LoadDashboardAsync();
        }

        /// <summary>
        /// Changing the sort criterion only reorders the top articles already loaded; no database
        /// reload happens.
        /// </summary>
        partial void OnTopSortCriterionIndexChanged(int value)
        {
            ApplyTopArticlesRanking();
        }

        /// <summary>
        /// The inventory banner colours are computed properties that depend on the overdue flag, so
        /// they must be re-raised by hand whenever it changes, or the banner keeps its old colours.
        /// </summary>
        partial void OnIsInventoryOverdueChanged(bool value)
        {
            OnPropertyChanged(nameof(InventoryInfoBg));
            OnPropertyChanged(nameof(InventoryInfoBorder));
            OnPropertyChanged(nameof(InventoryInfoTitleFg));
            OnPropertyChanged(nameof(InventoryInfoTextFg));
        }

        [RelayCommand]
        private void OpenExpiries()
        {
            // Navigation errors are only written to the debug output; the user stays on the
            // dashboard with no message.
            try
            {
                // Ouverture de la page Produits / Péremptions
                NavigationHelper.NavigateTo(new ExpiriesViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenExpiries : {ex.Message}");
            }
        }

        [RelayCommand]
        private void LoadDashboard()
        {
            // The command starts the load without waiting for it, so the UI thread returns at
            // once; any exception must be handled inside the load itself.
            _ = LoadDashboardAsync();
        }

        [RelayCommand]
        private void OpenSalesPage()
        {
            try
            {
                NavigationHelper.NavigateTo(new SalesViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenSalesPage : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenStockPage()
        {
            try
            {
                NavigationHelper.NavigateTo(new StockViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenStockPage : {ex.Message}");
            }
        }
        [RelayCommand]
        private void OpenPurchasesPage()
        {
            try
            {
                NavigationHelper.NavigateTo(new PurchasesViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenPurchasesPage : {ex.Message}");
            }
        }
        [RelayCommand]
        private async Task OpenStockReport()
        {
            try
            {
                var dialog = new Views.StockReportWindow();
                // The report is modal to the main window; outside a classic desktop lifetime, or
                // before the main window exists, the dialog is created but never shown.
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                {
                    await dialog.ShowDialog(d.MainWindow);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenStockReport : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task OpenReceivablesReport()
        {
            try
            {
                var dialog = new Views.ReceivablesReportWindow();
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                {
                    await dialog.ShowDialog(d.MainWindow);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenReceivablesReport : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task OpenPayablesReport()
        {
            try
            {
                var dialog = new Views.PayablesReportWindow();
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                {
                    await dialog.ShowDialog(d.MainWindow);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenPayablesReport : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task OpenTopProductsReport()
        {
            try
            {
                var dialog = new Views.TopProductsReportWindow();
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                {
                    await dialog.ShowDialog(d.MainWindow);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenTopProductsReport : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task OpenCashFlowReport()
        {
            try
            {
                var dialog = new Views.CashFlowReportWindow();
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                {
                    await dialog.ShowDialog(d.MainWindow);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenCashFlowReport : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenCustomersWithDebt()
        {
            try
            {
                // Customers with unpaid balances are shown on the OmbreReglementsViewModel page.
                NavigationHelper.NavigateTo(new OmbreReglementsViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenCustomersWithDebt : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenStockAlerts()
        {
            try
            {
                // Redirige vers la page Stock. La page s'ouvre sur l'état global.
                NavigationHelper.NavigateTo(new StockViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenStockAlerts : {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ShowAllTopProductsAsync()
        {
            try
            {
                // The window reports its toggle as a bool: true maps to sort criterion 0 and false
                // to 1. The ranking is reapplied explicitly so the list updates even when the
                // index already had that value and no change notification fires.
                var win = new Mon_Gestionnaire_Pro.Views.TopProductsToggleWindow(
                    TopProducts,
                    top => { TopSortCriterionIndex = top ? 0 : 1; ApplyTopArticlesRanking(); });
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                    await win.ShowDialog(d.MainWindow);
            }
            catch (Exception ex) { Debug.WriteLine($"Erreur ShowAllTopProducts: {ex.Message}"); }
        }

        [RelayCommand]
        private async Task ShowUnreliableMarginProductsAsync()
        {
            try
            {
                // The window receives the list kept from the last dashboard load, so it shows the
                // products as of that load, not a fresh query.
                var win = new Mon_Gestionnaire_Pro.Views.UnreliableMarginProductsWindow(_unreliableMarginProducts);
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                    await win.ShowDialog(d.MainWindow);
            }
            catch (Exception ex) { Debug.WriteLine($"Erreur ShowUnreliableMarginProducts: {ex.Message}"); }
        }

        [RelayCommand]
        private async Task ShowLossSalesAsync()
        {
            try
            {
                // Without explicit bounds the loss window defaults to a 30-day span ending today:
                // today minus 29 days through today, both days included.
                var win = new Mon_Gestionnaire_Pro.Views.LossSalesWindow(
                    _lossSales,
                    FromDate ?? DateTime.Today.AddDays(-29),
                    ToDate   ?? DateTime.Today);
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d &&
                    d.MainWindow != null)
                    await win.ShowDialog(d.MainWindow);
            }
            catch (Exception ex) { Debug.WriteLine($"Erreur ShowLossSales: {ex.Message}"); }
        }

        // =====================================================================
        // SAUVEGARDE — lancement manuel
        // =====================================================================
        [RelayCommand]
        private async Task LaunchBackupNowAsync()
        {
            try
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    && d.MainWindow != null)
                {
                    var backupWindow = new Mon_Gestionnaire_Pro.Views.LocalBackupWindow();

                    await backupWindow.ShowDialog(d.MainWindow);
                    // The backup window is modal, so this reload runs only after it closes, which
                    // lets the dashboard pick up a new backup date and clear the outdated-backup
                    // warning.
                    await LoadDashboardAsync(); // Rafraîchit le tableau de bord
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur LaunchBackup: {ex.Message}");
            }
        }

        // =====================================================================
        // EXPORT RAPPORT FINANCIER
        // =====================================================================
        [RelayCommand]
        private async Task ExportFinancialReportAsync()
        {
            try
            {
                var topLevel = Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    ? d.MainWindow : null;
                // With no desktop main window there is no storage provider to show a save picker,
                // so the export stops silently.
                if (topLevel == null) return;

                // The suggested file name comes from the work day, for example a work day of 5
                // March 2025 gives "Rapport_20250305.pdf".
                var defaultName = $"Rapport_{_sel.WorkDay:yyyyMMdd}.pdf";

                var defaultFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "MesFactures", "Export Rapports");

                // The folder is created before asking the storage provider for it, so the
                // suggested start location resolves even on first use; creating an existing folder
                // does nothing.
                System.IO.Directory.CreateDirectory(defaultFolder);
                var storageFolder = await topLevel.StorageProvider.TryGetFolderFromPathAsync(defaultFolder);

                var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                    new Avalonia.Platform.Storage.FilePickerSaveOptions
                    {
                        Title                    = "Enregistrer le rapport financier",
                        SuggestedFileName        = defaultName,
                        SuggestedStartLocation   = storageFolder,
                        DefaultExtension         = "pdf"
                    });

                // A null file means the user cancelled the picker, so nothing is generated and no
                // preview opens.
                if (file == null) return;

                var path = file.Path.LocalPath;

                // The PDF receives the figures currently shown on the dashboard, not a new query,
                // so it matches the period on screen.
                var success = await Mon_Gestionnaire_Pro.Helpers.FinancialReportPdfGenerator.GeneratePdfAsync(
                    path,
                    CaHT,
                    TvaCollected,
                    CaTTC,
                    CountSales,
                    ArticlePotentialMargin,
                    MargeNetteCumul,
                    TotalExpensesPeriod,
                    MargeNetteCumul - TotalExpensesPeriod,
                    EncaissementsEspecesInversePeriode,
                    PaymentBreakdownList);

                // Navigation sur le thread UI uniquement
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (success)
                    {
                        // The preview opens only after a successful generation, so it never points
                        // at a PDF that was not written.
                        Mon_Gestionnaire_Pro.Helpers.NavigationHelper.NavigateTo(
                            new FinancialReportPreviewViewModel(
                                path,
                                CaHT,
                                CountSales,
                                ArticlePotentialMargin,
                                TotalExpensesPeriod,
                                encaissementsEspecesInverse: EncaissementsEspecesInversePeriode));
                    }
                    else
                    {
                        Debug.WriteLine("Échec export PDF Rapport Financier");
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"ExportFinancialReportAsync: {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenDefectiveStock()
        {
            try
            {
                // The defective stock shortcut opens the general stock page with no filter on
                // defective items.
                Helpers.NavigationHelper.NavigateTo(new StockViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenDefectiveStock : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenInventories()
        {
            try
            {
                Helpers.NavigationHelper.NavigateTo(new InventoryViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenInventories : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenSupplierDebts()
        {
            try
            {
                // Supplier debts are reached through the purchases page, which opens on its
                // default view.
                Helpers.NavigationHelper.NavigateTo(new PurchasesViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenSupplierDebts : {ex.Message}");
            }
        }

        [RelayCommand]
        private void OpenExpenses()
        {
            try
            {
                Helpers.NavigationHelper.NavigateTo(new ExpensesPageViewModel());
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Erreur OpenExpenses : {ex.Message}");
            }
        }
    }
}
