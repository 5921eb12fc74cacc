using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesViewModel : ViewModelBase
{
    /// <summary>
    /// Bound to the commercial-document list: quotes, orders and draft invoices share this
    /// selection, separate from SelectedSale and SelectedCreditNote.
    /// </summary>
    [ObservableProperty]
    private SalesDocument? _selectedCommercialDocument;

    [ObservableProperty]
    private string _searchCommercialText = "";

    /// <summary>
    /// Filter defaults are display strings compared literally; each must match an option offered by
    /// the view exactly.
    /// </summary>
    [ObservableProperty]
    private string _selectedCommercialPeriod = "Toutes les périodes";

    [ObservableProperty]
    private string _selectedCommercialStatus = "Tous";

    /// <summary>
    /// One-based page index; changing it re-raises the previous/next availability and the
    /// pagination label, which all derive from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoPreviousCommercial))]
    [NotifyPropertyChangedFor(nameof(CanGoNextCommercial))]
    [NotifyPropertyChangedFor(nameof(CommercialPaginationDisplay))]
    private int _currentCommercialPage = 1;

    /// <summary>
    /// Count after search, period and status filters, not the unfiltered total;
    /// TotalCommercialPages and the navigation flags are computed from it, so it must be set after
    /// filtering.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalCommercialPages))]
    [NotifyPropertyChangedFor(nameof(CanGoPreviousCommercial))]
    [NotifyPropertyChangedFor(nameof(CanGoNextCommercial))]
    [NotifyPropertyChangedFor(nameof(CommercialPaginationDisplay))]
    private int _filteredCommercialCount = 0;

    [ObservableProperty]
    private int _commercialTotalCount = 0;

    [ObservableProperty]
    private decimal _commercialTotalTtc = 0;

    [ObservableProperty]
    private int _commercialPendingCount = 0;

    [ObservableProperty]
    private int _commercialConvertedCount = 0;

    [ObservableProperty]
    private ObservableCollection<Sale> _sales = new();

    /// <summary>
    /// Replacing the whole collection raises HasDraftInvoices, but adding or removing items in
    /// place does not.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDraftInvoices))]
    private ObservableCollection<SalesDocument> _draftInvoices = new();

    [ObservableProperty]
    private Sale? _selectedSale;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _selectedStatus = "Tous les statuts";

    [ObservableProperty]
    private string _selectedPeriod = "Toutes les périodes";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoPrevious))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(PaginationDisplay))]
    private int _currentPage = 1;

    /// <summary>
    /// Drives TotalPages and the sale navigation flags, so it must hold the filtered sale count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(CanGoPrevious))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(PaginationDisplay))]
    private int _totalSalesCount = 0;

    [ObservableProperty]
    private decimal _totalChiffreAffairesTTC = 0;

    [ObservableProperty]
    private decimal _totalMontantPaye = 0;

    [ObservableProperty]
    private decimal _totalResteAPayer = 0;

    [ObservableProperty]
    private int _totalPayeeCount = 0;

    [ObservableProperty]
    private ObservableCollection<CreditNote> _creditNotes = new();

    [ObservableProperty]
    private CreditNote? _selectedCreditNote;

    [ObservableProperty]
    private string _searchCreditNoteText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoPreviousCreditNote))]
    [NotifyPropertyChangedFor(nameof(CanGoNextCreditNote))]
    [NotifyPropertyChangedFor(nameof(CreditNotePaginationDisplay))]
    private int _currentCreditNotePage = 1;
}
