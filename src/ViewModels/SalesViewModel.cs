/*
 * Sales-screen view model that keeps selection state and badge counts for six document tabs, from
 * all documents through delivery notes to credit notes. It derives page counts and previous/next
 * flags from filtered totals and PageSize. It gates actions on the current user's permissions. It
 * exposes delegate hooks that the view assigns so the model can open dialogs, print, confirm and
 * show messages. The [ObservableProperty] fields let the CommunityToolkit generator create
 * notifying properties, such as TotalAllBadgeCount from _totalAllBadgeCount.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SalesViewModel : ViewModelBase
    {
        /// <summary>
        /// Delegate that yields an AppDbContext each time it is invoked.
        /// </summary>
        private readonly Func<AppDbContext> _dbFactory;
        // Events
        public event Action? SaleCompleted;

        // Onglets du document commercial
        public const int TabAll = 0, TabDevis = 1, TabProformas = 2, TabFactures = 3, TabBonsLivraison = 4, TabAvoirs = 5;


        /// <summary>
        /// Badge count shown on the "all documents" tab.
        /// </summary>
        [ObservableProperty]
        private int _totalAllBadgeCount;

        [ObservableProperty]
        private int _totalDevisCount;

        [ObservableProperty]
        private int _totalProformasCount;

        [ObservableProperty]
        private int _totalFacturesBadgeCount;

        [ObservableProperty]
        private int _totalBonsLivraisonCount;

        /// <summary>
        /// Currently selected row in the unified list that mixes every document kind.
        /// </summary>
        [ObservableProperty]
        private SalesUnifiedItem? _selectedUnifiedDocument;


        [ObservableProperty]
        private SalesDocument? _selectedCommercialDocument;






        [ObservableProperty]
        private Sale? _selectedSale;


        public string TotalTtcColumnHeader => $"Total TTC ({AppConfig.CurrencyLabel})";

        public bool HasQuoteKpi => !string.IsNullOrEmpty(QuoteKpiText);

        /// <summary>
        /// Casting to double avoids integer division. For example, 45 items with a PageSize of 20
        /// gives 2.25, which rounds up to 3 pages. A count of 0 gives 0, and Math.Max lifts it to
        /// 1, so an empty list still reports one page.
        /// </summary>
        public int TotalAllPages => Math.Max(1, (int)Math.Ceiling((double)FilteredAllCount / PageSize));
        public bool CanGoPreviousAll => CurrentAllPage > 1;
        /// <summary>
        /// False once the current page reaches the last page, including the single page of an empty
        /// list.
        /// </summary>
        public bool CanGoNextAll => CurrentAllPage < TotalAllPages;


        public int TotalCommercialPages => Math.Max(1, (int)Math.Ceiling((double)FilteredCommercialCount / PageSize));
        public bool CanGoPreviousCommercial => CurrentCommercialPage > 1;
        public bool CanGoNextCommercial => CurrentCommercialPage < TotalCommercialPages;
        /// <summary>
        /// Only counts above 1 take the plural "documents", so 0 and 1 stay singular.
        /// </summary>
        public string CommercialPaginationDisplay => $"Page {CurrentCommercialPage} sur {TotalCommercialPages} ({FilteredCommercialCount} document{(FilteredCommercialCount > 1 ? "s" : "")})";

        [RelayCommand]
        public void SetTab(string? tab)
        {
            // A null, non-numeric or out-of-range argument leaves the tab unchanged. Only "0" to
            // "5" are accepted, and "5" selects the credit-note tab.
            if (int.TryParse(tab, out var idx) && idx >= 0 && idx <= SalesViewModel.TabAvoirs)
                SelectedTabIndex = idx;
        }

        public bool IsAllTab => SelectedTabIndex == 0;
        public bool IsDevisTab => SelectedTabIndex == 1;
        public bool IsProformasTab => SelectedTabIndex == 2;
        public bool IsFacturesTab => SelectedTabIndex == 3;
        public bool IsBonsLivraisonTab => SelectedTabIndex == 4;
        public bool IsAvoirsTab => SelectedTabIndex == 5;

        /// <summary>
        /// Quotes, pro formas and delivery notes share the commercial-document view. Invoices (3)
        /// are grouped with the all-documents tab for the sales KPIs instead.
        /// </summary>
        public bool IsCommercialDocTab => SelectedTabIndex is 1 or 2 or 4;
        public bool HasDraftInvoices => DraftInvoices.Count > 0;
        /// <summary>
        /// Same rounding as TotalAllPages, but based on TotalSalesCount.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalSalesCount / PageSize));
        public bool CanGoPrevious => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;
        public string PaginationDisplay => $"Page {CurrentPage} sur {TotalPages} ({TotalSalesCount} vente{(TotalSalesCount > 1 ? "s" : "")})";
        public bool ShowSalesKpis => SelectedTabIndex is 0 or 3;
        public bool ShowCommercialKpis => IsCommercialDocTab;
        public bool ShowAvoirsKpis => IsAvoirsTab;




        [ObservableProperty] private CreditNote? _selectedCreditNote;


        // Onglet Avoirs
        [ObservableProperty]
        private decimal _totalAvoirsTTC;

        [ObservableProperty]
        private decimal _totalRemboursementsTTC;

        [ObservableProperty]
        private int _totalAvoirsCount;

        /// <summary>
        /// Credit-note paging follows the same rule: at least one page, rounded up from
        /// TotalCreditNotesCount.
        /// </summary>
        public int TotalCreditNotePages => Math.Max(1, (int)Math.Ceiling((double)TotalCreditNotesCount / PageSize));
        public bool CanGoPreviousCreditNote => CurrentCreditNotePage > 1;
        public bool CanGoNextCreditNote => CurrentCreditNotePage < TotalCreditNotePages;

        /// <summary>
        /// With no logged-in user every permission is granted. Otherwise each flag is read from the
        /// user on every access.
        /// </summary>
        public bool CanCreateSales => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser == null || Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser.CanCreateSales;
        public bool CanExportSales => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser == null || Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser.CanExportSales;
        public bool CanAccessSales => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser == null || Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser.CanAccessSales;
        public bool CanCreateCreditNotes => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser == null || Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser.CanCreateCreditNotes;
        public bool CanExportCreditNotes => Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser == null || Mon_Gestionnaire_Pro.Common.CurrentSession.CurrentUser.CanExportCreditNotes;
        /// <summary>
        /// Each hook stays null until the view assigns it.
        /// </summary>
        public Func<Task<bool>>? ShowNewSaleDialogAsync { get; set; }
        public Func<string, Task<bool>>? ShowCreateSalesDocumentDialogAsync { get; set; }
        public Func<int, Task<bool>>? ShowEditSalesDocumentDialogAsync { get; set; }
        public Func<int, Task>? ShowSaleDetailDialogAsync { get; set; }
        public Func<int, Task<bool>>? ShowSalesDocumentDetailDialogAsync { get; set; }
        public Func<Sale, Task>? PrintReceiptCallbackAsync { get; set; }
        public Func<Sale, Task>? PrintInvoiceCallbackAsync { get; set; }
        public Func<SalesDocument, Task>? PrintSalesDocumentCallbackAsync { get; set; }
        /// <summary>
        /// Returns the credit note that the dialog produced, or null.
        /// </summary>
        public Func<int?, bool, Task<CreditNote?>>? ShowReturnCreditNoteDialogAsync { get; set; }
        public Func<int, Task>? ShowCreditNoteDetailDialogAsync { get; set; }
        public Func<CreditNote, Task>? PrintCreditNoteInvoiceCallbackAsync { get; set; }
        public Func<CreditNote, Task>? PrintCreditNoteReceiptCallbackAsync { get; set; }
        /// <summary>
        /// Takes the question text to show.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        public Func<Task>? OpenSellerPerformanceAsync { get; set; }


        public Func<string, Task>? ShowMessageAsync { get; set; }
        /// <summary>
        /// Passes null to the class's one-argument constructor in place of a database factory.
        /// </summary>
        public SalesViewModel() : this(null) { }
    }
}
