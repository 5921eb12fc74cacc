/*
 * Drives paging and filtering for the sales screen's tabs: the unified list, commercial documents,
 * sales tickets and credit notes. Each tab keeps its own current page. The generated change hooks
 * of the search, period and status properties reset that page to 1 and call the tab's loader,
 * while the previous and next commands move one page within bounds and then reload. Page changes
 * raise notifications for the derived label and navigation flags so bound controls refresh.
 * Changing SelectedTabIndex reloads the active tab's data and the tab counters.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SalesViewModel : ViewModelBase
    {





        /// <summary>
        /// With ObservableProperty, each field becomes a generated public property (TotalAllCount,
        /// TotalAllHT and so on) that raises change notification when it is set.
        /// </summary>
        [ObservableProperty] private int _totalAllCount = 0;

        [ObservableProperty] private decimal _totalAllHT = 0;
        [ObservableProperty] private decimal _totalAllTVA = 0;
        [ObservableProperty] private decimal _totalAllTTC = 0;
        [ObservableProperty] private int _totalAllTicketsCount = 0;
        [ObservableProperty] private int _totalAllDevisCount = 0;
        [ObservableProperty] private int _caNetTicketsCount = 0;

        [RelayCommand]
        private async Task OpenSellerPerformance()
        {
            // A new view model is built each time the window opens, so nothing carries over from a
            // previous display.
            var win = new SellerPerformanceWindow(new SellerPerformanceViewModel());
            // ShowDialog makes the window modal over the main window, and the await resumes only
            // once the window is closed.
            await win.ShowDialog(SalesView.GetVisibleMainWindow());
        }


        [ObservableProperty] private bool _showAllPaginationUp = false;

        // Méthode appelée automatiquement par Avalonia/CommunityToolkit quand CurrentAllPage change
        partial void OnCurrentAllPageChanged(int value)
        {
            // AllPaginationDisplay, CanGoPreviousAll and CanGoNextAll are computed from
            // CurrentAllPage and get no notification of their own. Raising it here makes the
            // bindings read them again.
            OnPropertyChanged(nameof(AllPaginationDisplay));
            OnPropertyChanged(nameof(CanGoPreviousAll));
            OnPropertyChanged(nameof(CanGoNextAll));
        }

        /// <summary>
        /// Adds "(Fin)" once the last page is reached. With CurrentAllPage 3 and TotalAllPages 3 it
        /// shows "Page 3 sur 3 (Fin)"; with page 2 of 3 it shows just "Page 2 sur 3".
        /// </summary>
        public string AllPaginationDisplay => CurrentAllPage >= TotalAllPages
            ? $"Page {CurrentAllPage} sur {TotalAllPages} (Fin)"
            : $"Page {CurrentAllPage} sur {TotalAllPages}";



        [RelayCommand]
        private void PreviousAllPage()
        {
            // The guard keeps the page at 1 or above. The decrement fires OnCurrentAllPageChanged
            // before the reload runs, so the label is updated first.
            if (CurrentAllPage > 1)
            {
                CurrentAllPage--;
                LoadUnifiedDocuments();
            }
        }

        [RelayCommand]
        private void NextAllPage()
        {
            // Stops at TotalAllPages, so the next command does nothing on the last page and
            // triggers no reload.
            if (CurrentAllPage < TotalAllPages)
            {
                CurrentAllPage++;
                LoadUnifiedDocuments();
            }
        }

        partial void OnSearchAllTextChanged(string value)
        {
            // A new search may return fewer pages than the page being viewed, so paging starts
            // over at 1. The explicit load is still needed because setting the page raises no
            // change when it is already 1.
            CurrentAllPage = 1;
            LoadUnifiedDocuments();
        }

        partial void OnSelectedAllPeriodChanged(string value)
        {
            CurrentAllPage = 1;
            LoadUnifiedDocuments();
        }

        partial void OnSelectedAllStatusChanged(string value)
        {
            CurrentAllPage = 1;
            LoadUnifiedDocuments();
        }

        // ================================================
        // 📊 ONGLET 1 : GESTION DEVIS
        // ================================================

        public ObservableCollection<SalesDocument> CommercialDocuments { get; } = new ObservableCollection<SalesDocument>();





        [ObservableProperty] private int _totalCommercialCount = 0;

        // Méthode appelée automatiquement par Avalonia/CommunityToolkit quand CurrentCommercialPage change
        // Met à jour les indicateurs visuels de pagination des devis pour refléter la page active
        partial void OnCurrentCommercialPageChanged(int value)
        {
            OnPropertyChanged(nameof(CommercialPaginationDisplay));
            OnPropertyChanged(nameof(CanGoPreviousCommercial));
            OnPropertyChanged(nameof(CanGoNextCommercial));
        }

        [ObservableProperty] private int _quoteKpiPending = 0;
        [ObservableProperty] private int _quoteKpiSent = 0;
        [ObservableProperty] private int _quoteKpiCritical = 0;



        /// <summary>
        /// HasQuoteKpi depends on QuoteKpiText, so it is announced again each time the text
        /// changes.
        /// </summary>
        partial void OnQuoteKpiTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasQuoteKpi));
        }

        partial void OnSearchCommercialTextChanged(string value)
        {
            // Applies the same reset-then-reload rule as the unified tab to the commercial
            // documents page.
            CurrentCommercialPage = 1;
            LoadCommercialDocuments();
        }

        partial void OnSelectedCommercialPeriodChanged(string value)
        {
            CurrentCommercialPage = 1;
            LoadCommercialDocuments();
        }

        partial void OnSelectedCommercialStatusChanged(string value)
        {
            CurrentCommercialPage = 1;
            LoadCommercialDocuments();
        }

        // ================================================
        // 🛍️ ONGLET 3 : TICKETS VENTES
        // ================================================

        [ObservableProperty] private decimal _totalSalesHT = 0;
        [ObservableProperty] private decimal _totalSalesTVA = 0;
        [ObservableProperty] private decimal _totalSalesTTC = 0;
        [ObservableProperty] private int _totalCommercialCountTab = 0;







        partial void OnSearchTextChanged(string value)
        {
            // Ticket filters reset CurrentPage, which is the page of the sales tab, and reload
            // through LoadSalesCore.
            CurrentPage = 1;
            LoadSalesCore();
        }

        partial void OnSelectedStatusChanged(string value)
        {
            CurrentPage = 1;
            LoadSalesCore();
        }

        partial void OnSelectedPeriodChanged(string value)
        {
            CurrentPage = 1;
            LoadSalesCore();
        }

        // ================================================
        // 📦 ONGLET 5 : NOTES DE CREDIT
        // ================================================

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TotalCreditNotePages))]
        [NotifyPropertyChangedFor(nameof(CanGoPreviousCreditNote))]
        [NotifyPropertyChangedFor(nameof(CanGoNextCreditNote))]
        [NotifyPropertyChangedFor(nameof(CreditNotePaginationDisplay))]
        private int _totalCreditNotesCount;







        // Méthode appelée automatiquement par Avalonia/CommunityToolkit quand CurrentCreditNotePage change
        // Met à jour les indicateurs visuels de pagination des avoirs pour refléter la page active
        partial void OnCurrentCreditNotePageChanged(int value)
        {
            // Together with the attributes on _totalCreditNotesCount, this refreshes the label and
            // both navigation flags whether the page changes or the count changes.
            OnPropertyChanged(nameof(CreditNotePaginationDisplay));
            OnPropertyChanged(nameof(CanGoPreviousCreditNote));
            OnPropertyChanged(nameof(CanGoNextCreditNote));
        }

        /// <summary>
        /// Uses the same "(Fin)" rule as the unified label, based on the credit note page and page
        /// total.
        /// </summary>
        public string CreditNotePaginationDisplay =>
            CurrentCreditNotePage >= TotalCreditNotePages
                ? $"Page {CurrentCreditNotePage} sur {TotalCreditNotePages} (Fin)"
                : $"Page {CurrentCreditNotePage} sur {TotalCreditNotePages}";



        [RelayCommand]
        private void PreviousCreditNotePage()
        {
            // Keeps the credit note page at 1 or above; the page change refreshes the bindings
            // before LoadCreditNotes runs.
            if (CurrentCreditNotePage > 1)
            {
                CurrentCreditNotePage--;
                LoadCreditNotes();
            }
        }

        [RelayCommand]
        private void NextCreditNotePage()
        {
            // Never moves past TotalCreditNotePages; on the last page the command does nothing.
            if (CurrentCreditNotePage < TotalCreditNotePages)
            {
                CurrentCreditNotePage++;
                LoadCreditNotes();
            }
        }

        partial void OnSearchCreditNoteTextChanged(string value)
        {
            // Searching credit notes starts again from their first page, then reloads them
            // explicitly.
            CurrentCreditNotePage = 1;
            LoadCreditNotes();
        }

        // ================================================
        // CONFIGURATION GLOBALE & NAVIGATIONS CORE
        // ================================================

        // Méthode appelée automatiquement par Avalonia/CommunityToolkit quand SelectedTabIndex change
        // Recharge les données spécifiques à l'onglet actif (unifié, commercial, ventes, avoirs)
        partial void OnSelectedTabIndexChanged(int value)
        {
            // Indexes 1, 2 and 4 share the same handling: each resets the commercial page and
            // status filter, then loads the commercial documents. Any other index falls through
            // the switch and loads nothing.
            switch (value)
            {
                case 0: LoadTabCounts(); LoadUnifiedDocuments(); break;
                // Setting SelectedCommercialStatus to "Tous" runs
                // OnSelectedCommercialStatusChanged when the value actually differs. That hook
                // already resets the page and loads the commercial documents before the explicit
                // LoadCommercialDocuments call that follows.
                case 1: CurrentCommercialPage = 1; SelectedCommercialStatus = "Tous"; LoadTabCounts(); LoadCommercialDocuments(); break;
                case 2: CurrentCommercialPage = 1; SelectedCommercialStatus = "Tous"; LoadTabCounts(); LoadCommercialDocuments(); break;
                case 3: LoadSalesCore(); LoadTabCounts(); break;
                case 4: CurrentCommercialPage = 1; SelectedCommercialStatus = "Tous"; LoadTabCounts(); LoadCommercialDocuments(); break;
                case 5: LoadCreditNotes(); LoadTabCounts(); break;
            }
        }

    }
}
