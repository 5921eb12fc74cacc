/*
 * Holds the search, filter and paging state for the sales screen's tabs (all documents, commercial
 * documents, sales invoices, credit notes) and reloads their data. The constructor stores a
 * database context factory and then calls RefreshAll, which runs the loaders in a fixed sequence.
 * Commercial documents load only while a commercial tab is selected. LoadTabCounts opens its own
 * context, expires overdue quotes before building the quote summary, then fills the tab badge
 * counts, logging any failure instead of rethrowing. ResolvePeriodBounds turns a period label into
 * a date range.
 */
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SalesViewModel : ViewModelBase
    {
        [ObservableProperty] private string _quoteKpiText = string.Empty;

        [ObservableProperty] private string _searchAllText = string.Empty;
        [ObservableProperty] private string _selectedAllPeriod = "Toutes";
        [ObservableProperty] private string _selectedAllStatus = "Tous";
        public ObservableCollection<string> AllStatuses { get; } = new()
        {
            "Tous",
            "Brouillon",
            "Envoyé",
            "Envoyée",
            "Livré",
            "Converti",
            "Payée",
            "Partiellement payée",
            "Refusé",
            "Annulée"
        };
        /// <summary>
        /// Changing the page raises change notifications for the derived navigation and display
        /// properties, so bound previous/next buttons and the page label re-evaluate.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoPreviousAll))]
        [NotifyPropertyChangedFor(nameof(CanGoNextAll))]
        [NotifyPropertyChangedFor(nameof(AllPaginationDisplay))]
        private int _currentAllPage = 1;


        [ObservableProperty]
        private string _searchCommercialText = string.Empty;

        [ObservableProperty]
        private string _selectedCommercialPeriod = "Toutes";

        [ObservableProperty]
        private string _selectedCommercialStatus = "Tous";

        public ObservableCollection<string> CommercialStatuses { get; } = new()
        {
            "Tous",
            "Brouillon",
            "Envoyé",
            "Envoyée",
            "Livré",
            "Converti",
            "Refusé",
            "Annulée"
        };

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoPreviousCommercial))]
        [NotifyPropertyChangedFor(nameof(CanGoNextCommercial))]
        [NotifyPropertyChangedFor(nameof(CommercialPaginationDisplay))]
        private int _currentCommercialPage = 1;

        // Onglet 3 : Factures de vente
        [ObservableProperty] private ObservableCollection<Sale> _sales = new();
        /// <summary>
        /// HasDraftInvoices is re-notified only when the whole collection is reassigned, not when
        /// items are added to or removed from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasDraftInvoices))]
        private ObservableCollection<SalesDocument> _draftInvoices = new();
        [ObservableProperty] private string _searchText = string.Empty;

        [ObservableProperty] private string _selectedStatus = "Tous";
        public ObservableCollection<string> Statuses { get; } = new() { "Tous", "Payée", "Partiellement payée", "Brouillon", "Annulée" };

        [ObservableProperty] private string _selectedPeriod = "Toutes";
        public ObservableCollection<string> Periods { get; } = new() { "Toutes", "Aujourd'hui", "Cette semaine", "Ce mois", "Cette année" };

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoPrevious))]
        [NotifyPropertyChangedFor(nameof(CanGoNext))]
        [NotifyPropertyChangedFor(nameof(PaginationDisplay))]
        private int _currentPage = 1;
        /// <summary>
        /// Fixed page size shared by the paginated lists.
        /// </summary>
        public int PageSize => 10;

        // Notes de crédit
        [ObservableProperty] private ObservableCollection<CreditNote> _creditNotes = new();
        [ObservableProperty] private string _searchCreditNoteText = string.Empty;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoPreviousCreditNote))]
        [NotifyPropertyChangedFor(nameof(CanGoNextCreditNote))]
        [NotifyPropertyChangedFor(nameof(CreditNotePaginationDisplay))]
        private int _currentCreditNotePage = 1;

        /// <summary>
        /// Callers may supply their own context factory. Otherwise each call builds a fresh
        /// AppDbContext.
        /// </summary>
        public SalesViewModel(Func<AppDbContext>? dbFactory = null)
        {
            // Must be assigned before RefreshAll, because the loaders call it to open contexts.
            _dbFactory = dbFactory ?? (() => new AppDbContext());
            RefreshAll();
        }

        public void RefreshAll()
        {
            LoadSalesCore();
            LoadCreditNotes();
            LoadTabCounts();
            LoadUnifiedDocuments(); // <-- Le chargeur de l'onglet "Tous les documents"
            // Skipped on the other tabs, so their commercial list keeps its previous contents
            // until that tab is active.
            if (IsCommercialDocTab)
            {
                LoadCommercialDocuments();
            }
        }

        /// <summary>
        /// Returns the start of the period and the first instant after it. "Toutes", null or any
        /// unknown label gives (null, null), meaning no date filter.
        /// </summary>
        private static (DateTime? Start, DateTime? End) ResolvePeriodBounds(string? period)
        {
            var now = DateTime.Now;
            if (period == "Aujourd'hui")
            {
                var start = DateTime.Today;
                return (start, start.AddDays(1));
            }
            if (period == "Cette semaine")
            {
                // Shifts DayOfWeek so Monday is 0. Sunday (0) gives (0+6)%7 = 6 days back, and
                // Wednesday (3) gives 2, so the week always starts on Monday.
                var mondayOffset = ((int)DateTime.Today.DayOfWeek + 6) % 7;
                var start = DateTime.Today.AddDays(-mondayOffset);
                return (start, start.AddDays(7));
            }
            if (period == "Ce mois")
            {
                // Month and year come from now, while the day and week branches use
                // DateTime.Today.
                var start = new DateTime(now.Year, now.Month, 1);
                return (start, start.AddMonths(1));
            }
            if (period == "Cette année")
            {
                var start = new DateTime(now.Year, 1, 1);
                return (start, start.AddYears(1));
            }
            return (null, null);
        }

        /// <summary>
        /// Tab index 0, 3 and any other index map to null, meaning no commercial document type.
        /// </summary>
        private string? ActiveCommercialDocumentType => SelectedTabIndex switch
        {
            1 => "Devis",
            2 => "Facture proforma",
            4 => "Bon de livraison",
            _ => null
        };

        public void LoadTabCounts()
        {
            try
            {
                using var ctx = _dbFactory();
                // Async services are blocked on synchronously. Expiry runs first so the summary
                // reflects quotes that just expired.
                QuoteTrackingService.ExpireOverdueQuotesAsync(ctx).GetAwaiter().GetResult();
                QuoteKpiText = QuoteTrackingService.BuildSummaryAsync(ctx).GetAwaiter().GetResult();

                TotalDevisCount = ctx.SalesDocuments.Count(d => d.TypeDocument == "Devis");
                TotalProformasCount = ctx.SalesDocuments.Count(d => d.TypeDocument == "Facture proforma");
                TotalBonsLivraisonCount = ctx.SalesDocuments.Count(d => d.TypeDocument == "Bon de livraison");

                // Métier : le badge de l'onglet "Factures de vente" compte les ventes
                // confirmées + les BROUILLONS de l'onglet Documents.
                var draftFactures = ctx.SalesDocuments.Count(d =>
                    d.TypeDocument == "Facture de vente" && d.EstBrouillon);
                // Confirmed sales plus draft sales invoices from the documents table. For example,
                // 12 sales and 3 drafts give a badge of 15.
                TotalFacturesBadgeCount = ctx.Sales.Count() + draftFactures;
                var totalAvoirs = ctx.CreditNotes.Count();
                TotalAvoirsCount = totalAvoirs;
                // The overall badge sums every tab's count, including draft invoices and credit
                // notes.
                TotalAllBadgeCount = TotalDevisCount + TotalProformasCount + TotalFacturesBadgeCount + TotalBonsLivraisonCount + totalAvoirs;
            }
            catch (Exception ex)
            {
                // Counts assigned before the failure keep their new values, and later ones keep
                // their old values.
                Services.LoggerService.LogException(ex, "SalesViewModel.LoadTabCounts");
            }
        }
    }
}
