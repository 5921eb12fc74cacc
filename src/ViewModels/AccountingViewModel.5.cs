/*
 * Holds the bindable state of the accounting screen. It covers filter choices for the journal,
 * page counters for a paged list of expandable journal entries, and journal debit and credit
 * totals. It also covers general ledger sections with their filters, trial balance rows with
 * totals and a gap, and a periodic VAT summary with per-rate rows. Each private field carries
 * [ObservableProperty], so the CommunityToolkit source generator emits a public property that
 * raises change notifications when set. No logic lives here.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls; 
using Avalonia.Platform.Storage; 
using ClosedXML.Excel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AccountingViewModel : ViewModelBase
    {
        // --- FILTRES AFFICHAGE JOURNAL ---
        [ObservableProperty] private ObservableCollection<string> _journalFilterList = new();
        /// <summary>
        /// The selection starts as this text while the list above starts empty, so the default is
        /// not an entry of the list until the list is filled.
        /// </summary>
        [ObservableProperty] private string _selectedJournalFilter = "Tout afficher";

        [ObservableProperty] private ObservableCollection<string> _sourceFilterList = new();
        [ObservableProperty] private string _selectedSourceFilter = "Tout afficher";

        /// <summary>
        /// Nullable, so an unset bound stays null and is kept apart from a bound of 0.
        /// </summary>
        [ObservableProperty] private decimal? _montantMinFilter;
        [ObservableProperty] private decimal? _montantMaxFilter;
        [ObservableProperty] private string _tiersFilter = string.Empty;

        // --- PAGINATION ---
        [ObservableProperty] private ObservableCollection<ExpandableJournalEntryItem> _pagedEntries = new();
        /// <summary>
        /// Page and page count both start at 1 rather than 0, so an empty journal still shows one
        /// page.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _totalPages = 1;
        [ObservableProperty] private int _totalEntriesCount = 0;
        /// <summary>
        /// The initial text matches the initial counters, so the display is consistent before any
        /// data is loaded.
        /// </summary>
        [ObservableProperty] private string _pageSummaryDisplay = "Page 1 / 1 — 0 écriture(s)";
        /// <summary>
        /// Both navigation flags start false, which fits the single starting page.
        /// </summary>
        [ObservableProperty] private bool _canPrevPage = false;
        [ObservableProperty] private bool _canNextPage = false;

        // --- SYNTHETIC ACCOUNTING ENTRIES ---
        [ObservableProperty] private string _selectedJournalOption = "Importer OFX via le journal";
        [ObservableProperty] private ObservableCollection<JournalEntry> _journalEntries = new();
        [ObservableProperty] private decimal _journalTotalDebit = 0;
        [ObservableProperty] private decimal _journalTotalCredit = 0;

        // --- SYNTHETIC GENERAL LEDGER ---
        [ObservableProperty] private ObservableCollection<string> _glAccountsList = new();
        [ObservableProperty] private string _selectedGlAccount = string.Empty;
        [ObservableProperty] private ObservableCollection<GeneralLedgerAccountSection> _generalLedgerSections = new();
        [ObservableProperty] private string _glTiersFilter = string.Empty;
        [ObservableProperty] private string _selectedClassFilter = "Toutes les classes";
        [ObservableProperty] private bool _onlyAccountsWithMovements = true;

        // --- BALANCE DES COMPTES ---
        [ObservableProperty] private ObservableCollection<TrialBalanceRow> _balanceRows = new();
        [ObservableProperty] private decimal _balanceTotalMvtDebit = 0;
        [ObservableProperty] private decimal _balanceTotalMvtCredit = 0;
        [ObservableProperty] private decimal _balanceTotalSoldeDebiteur = 0;
        [ObservableProperty] private decimal _balanceTotalSoldeCrediteur = 0;
        /// <summary>
        /// An empty balance starts as balanced with a gap of 0.
        /// </summary>
        [ObservableProperty] private bool _isBalanceEquilibree = true;
        [ObservableProperty] private decimal _balanceEcart = 0;

        // --- TVA PÉRIODIQUE ---
        [ObservableProperty] private VatPeriodSummary? _vatSummary;
        [ObservableProperty] private ObservableCollection<VatRateSummaryRow> _vatRates = new();
    }
}
