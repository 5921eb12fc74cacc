/*
 * Holds the dashboard's computed figures in one snapshot type and reacts to changes of period,
 * custom dates, top-article sort and inventory status. Period index 7 stands for a custom range:
 * selecting it shows the calendars, and only while it stays selected do edits to either custom
 * date trigger a reload. A change of sort criterion re-ranks the top articles without a reload. A
 * change in inventory-overdue status re-raises the inventory panel's four appearance properties so
 * their bindings refresh.
 */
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

        // --- CACHE DES DONNÉES DU TABLEAU DE BORD ---
        private static readonly TimeSpan SnapshotCacheLifetime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Plain bag of every dashboard figure, gathered into one object so a whole result set can
        /// be stored with a key, a version and a UTC timestamp in SnapshotCacheEntry.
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
            /// <summary>
            /// Daily series keyed by DateTime; they start empty, so a snapshot with no sales yields
            /// empty series instead of null.
            /// </summary>
            public Dictionary<DateTime, decimal> DailySales { get; set; } = new Dictionary<DateTime, decimal>();
            public Dictionary<DateTime, decimal> DailyMargin { get; set; } = new Dictionary<DateTime, decimal>();
            /// <summary>
            /// Text members default to string.Empty and lists to empty collections, so readers need
            /// no null checks when a section has nothing to show.
            /// </summary>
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
        /// IsCustomPeriod is set before the reload, so choosing 7 shows the calendars and any other
        /// index, say 3, hides them.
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
            // While a preset period is selected, the custom dates don't drive the figures, so
            // editing them triggers no reload.
            if (SelectedPeriodIndex == 7) LoadDashboardAsync();
        }

        partial void OnCustomEndDateChanged(DateTimeOffset? value)
        {
            // Same guard as the start date: reloading only under index 7 avoids a query each time
            // the user picks a range bound for an unused period.
            if (SelectedPeriodIndex == 7) LoadDashboardAsync();
        }

        partial void OnTopSortCriterionIndexChanged(int value)
        {
            // Only the ranking changes here, so the list already loaded is reordered and the
            // figures are not queried again.
            ApplyTopArticlesRanking();
        }

        partial void OnIsInventoryOverdueChanged(bool value)
        {
            // These four properties have no stored value of their own that changes, so the view
            // sees a new colour only when it is told here that they changed.
            OnPropertyChanged(nameof(InventoryInfoBg));
            OnPropertyChanged(nameof(InventoryInfoBorder));
            OnPropertyChanged(nameof(InventoryInfoTitleFg));
            OnPropertyChanged(nameof(InventoryInfoTextFg));
        }

    }
}
