/*
 * Holds the observable state behind an accounting screen. That state covers the selected period
 * and its dates, KPI totals with their currency strings, and filter selections and pagination. It
 * also holds collections for the journal, general ledger, trial balance, VAT and financial
 * statements. Dialogs and navigation are not opened here: each is a nullable delegate that the
 * host assigns. The constructor aligns the dates with the default period option.
 * RequestFromReports only records a pending report request, without acting on it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class AccountingViewModel : ViewModelBase
{
    // Propriétés d'état observables
    [ObservableProperty] private bool _isCustomPeriod = false;
    /// <summary>
    /// Totals are stored as raw decimals; the Formatted* properties below turn them into text each
    /// time they are read.
    /// </summary>
    [ObservableProperty] private decimal _totalProduitsHT = 0;
    [ObservableProperty] private decimal _totalChargesHT = 0;
    [ObservableProperty] private decimal _resultatPeriode = 0;
    [ObservableProperty] private decimal _soldeTresorerie = 0;
    [ObservableProperty] private bool _hasVariationProduits = false;
    [ObservableProperty] private bool _hasVariationCharges = false;
    [ObservableProperty] private bool _hasVariationResultat = false;
    [ObservableProperty] private decimal _totalExpenseDonut = 0;
    [ObservableProperty] private int _selectedBottomTabIndex = 0;
    [ObservableProperty] private decimal? _montantMinFilter = null;
    [ObservableProperty] private decimal? _montantMaxFilter = null;
    [ObservableProperty] private int _totalEntriesCount = 0;
    [ObservableProperty] private bool _canPrevPage = false;
    [ObservableProperty] private bool _canNextPage = false;

    /// <summary>
    /// Journal and trial-balance totals are kept separately from the dashboard KPIs above, so each
    /// view can show its own sums.
    /// </summary>
    [ObservableProperty] private decimal _journalTotalDebit = 0;
    [ObservableProperty] private decimal _journalTotalCredit = 0;
    [ObservableProperty] private decimal _balanceTotalMvtDebit = 0;
    [ObservableProperty] private decimal _balanceTotalMvtCredit = 0;
    [ObservableProperty] private decimal _balanceTotalSoldeDebiteur = 0;
    [ObservableProperty] private decimal _balanceTotalSoldeCrediteur = 0;
    [ObservableProperty] private decimal _balanceEcart = 0;
    [ObservableProperty] private VatPeriodSummary _vatSummary;
    [ObservableProperty] private bool _isVatLiquidationObsolete = false;
    [ObservableProperty] private decimal _vatLiquidationEcart = 0;
    [ObservableProperty] private int _selectedFinancialViewIndex = 0;
    [ObservableProperty] private bool _includeStockEstimation = false;
    [ObservableProperty] private IncomeStatementResult? _incomeStatementResult;
    [ObservableProperty] private BalanceSheetResult? _balanceSheetResult;

    [ObservableProperty] private bool _isPeriodLocked = false;
    [ObservableProperty] private bool _isFiscalYearClosed = false;
    [ObservableProperty] private bool _isLoading = false;

    // Actions de routage
    public Func<Task>? OpenWizardDialogAsync { get; set; }
    /// <summary>
    /// Each hook stays null until the host assigns it, so any call has to allow for a missing
    /// handler. Where a hook returns Task&lt;bool&gt;, as in OpenVatPaymentDialogAsync and
    /// ConfirmAsync, the dialog's boolean result comes back to the caller.
    /// </summary>
    public Func<Task>? OpenSettingsDialogAsync { get; set; }
    public Func<Task>? OpenNewEntryDialogAsync { get; set; }
    public Func<Task>? OpenNewExpenseDialogAsync { get; set; }
    public Func<Task>? OpenAddTreasuryAccountDialogAsync { get; set; }
    public Func<Task>? OpenConsistencyDialogAsync { get; set; }
    public Func<Task>? OpenGuideDialogAsync { get; set; }
    public Func<JournalLine, Task>? OpenReclassifyDialogAsync { get; set; }
    public Func<JournalEntry, Task>? OpenSourceDocumentDialogAsync { get; set; }
    public Func<Task<bool>>? OpenVatPaymentDialogAsync { get; set; }
    public Func<VatEntryDetailRow, Task>? OpenVatSourceDocumentDialogAsync { get; set; }
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task>? ShowMessageAsync { get; set; }
    public Func<string, Task>? OpenFilePathAsync { get; set; }

    // Formatage dynamique
    public string FormattedProduitsHT => $"{TotalProduitsHT:N0} {AppConfig.Currency}";
    /// <summary>
    /// N0 rounds to zero decimals and groups digits by the current culture, so 1234567.6 is shown
    /// as "1,234,568" followed by AppConfig.Currency under an English culture.
    /// </summary>
    public string FormattedChargesHT => $"{TotalChargesHT:N0} {AppConfig.Currency}";
    public string FormattedResultatPeriode => $"{ResultatPeriode:N0} {AppConfig.Currency}";
    public string FormattedSoldeTresorerie => $"{SoldeTresorerie:N0} {AppConfig.Currency}";
    public string FormattedTotalExpenseDonut => $"{TotalExpenseDonut:N0} {AppConfig.Currency}";
    public string FormattedJournalTotalDebit => $"{JournalTotalDebit:N0} {AppConfig.Currency}";
    public string FormattedJournalTotalCredit => $"{JournalTotalCredit:N0} {AppConfig.Currency}";
    public string FormattedVatLiquidationEcart => $"{VatLiquidationEcart:N0} {AppConfig.Currency}";
    /// <summary>
    /// True only when PartialYearNotice is non-empty; the attribute on that field raises the change
    /// notification for this property.
    /// </summary>
    public bool HasPartialYearNotice => PartialYearNotice.Length > 0;

    /// <summary>
    /// With no income statement computed yet, the fallback text is "0 " plus the currency, matching
    /// the style of the KPI strings.
    /// </summary>
    public string FormattedVentesMarchandises => IncomeStatementResult?.FormattedVentes ?? "0 " + AppConfig.Currency;
    public string FormattedMargeCommerciale => IncomeStatementResult?.FormattedMarge ?? "0 " + AppConfig.Currency;
    /// <summary>
    /// F1 keeps one decimal, so a rate of 23.456 is shown as "23.5 %"; with no result the text is
    /// the fixed "0.0 %".
    /// </summary>
    public string FormattedTauxMarge => IncomeStatementResult is null ? "0.0 %" : $"{IncomeStatementResult.TauxMargeCommerciale:F1} %";
    public string FormattedValeurAjoutee => IncomeStatementResult?.FormattedVA ?? "0 " + AppConfig.Currency;
    public string FormattedTauxVA => IncomeStatementResult is null ? "0.0 %" : $"{IncomeStatementResult.TauxValeurAjoutee:F1} %";
    public string FormattedResultatNetSIG => IncomeStatementResult?.FormattedResultatNet ?? "0 " + AppConfig.Currency;
    /// <summary>
    /// Defaults to true when no statement exists, so the display starts in the profit state rather
    /// than the loss state.
    /// </summary>
    public bool IsResultatNetBenefice => IncomeStatementResult?.EstBenefice ?? true;
    public string FormattedTotalActif => BalanceSheetResult?.FormattedTotalActif ?? "0 " + AppConfig.Currency;
    public string FormattedTotalPassif => BalanceSheetResult?.FormattedTotalPassif ?? "0 " + AppConfig.Currency;
    /// <summary>
    /// Likewise treated as balanced, with a zero gap, until a balance sheet result is present.
    /// </summary>
    public bool IsBilanEquilibre => BalanceSheetResult?.EstEquilibre ?? true;
    public decimal BilanEcart => BalanceSheetResult?.Ecart ?? 0;

    public ObservableCollection<string> PeriodOptions { get; } = new()
    {
        "Mois en cours", "Mois précédent", "Trimestre en cours", "Exercice en cours", "Personnalisée"
    };

    /// <summary>
    /// The default is the first entry of PeriodOptions; the constructor derives the dates from this
    /// selection.
    /// </summary>
    [ObservableProperty] private string _selectedPeriodOption = "Mois en cours";
    /// <summary>
    /// First day of the current month; the DateTime has an unspecified kind, so DateTimeOffset
    /// applies the local offset.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _startDate = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    /// <summary>
    /// Last day of the current month via DaysInMonth, e.g. February 2024 gives the 29th.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _endDate = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)));
    [ObservableProperty] private string _variationProduitsText = string.Empty;
    [ObservableProperty] private string _variationChargesText = string.Empty;
    [ObservableProperty] private string _variationResultatText = string.Empty;
    [ObservableProperty] private ObservableCollection<MonthlyAccountingPoint> _monthlyChartData = new();
    [ObservableProperty] private bool _hasMonthlyData = true;
    [ObservableProperty] private ObservableCollection<ExpenseGroupDistribution> _expenseDistribution = new();
    [ObservableProperty] private bool _hasExpenseData = true;
    [ObservableProperty] private ObservableCollection<TreasuryAccountItem> _treasuryAccounts = new();
    [ObservableProperty] private ObservableCollection<JournalEntry> _recentEntries = new();
    [ObservableProperty] private string _searchFilter = string.Empty;
    [ObservableProperty] private ObservableCollection<string> _accountFilterList = new();
    /// <summary>
    /// The catch-all label is the initial selection, before any account list has been filled.
    /// </summary>
    [ObservableProperty] private string _selectedAccountFilter = "Tous les comptes";
    
    [ObservableProperty] private ObservableCollection<string> _journalFilterList = new();
    [ObservableProperty] private string _selectedJournalFilter = "Tous les journaux";
    /// <summary>
    /// The first entry is the "all sources" choice used as the default below; the others are the
    /// entry-origin labels offered for filtering.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _sourceFilterList = new()
    {
        "Toutes les sources", "Vente", "Paiement", "Reception", "MouvementCaisse", "Manuelle", "ContrePassation", "Reprise"
    };
    [ObservableProperty] private string _selectedSourceFilter = "Toutes les sources";
    [ObservableProperty] private string _tiersFilter = string.Empty;
    [ObservableProperty] private ObservableCollection<ExpandableJournalEntryItem> _pagedEntries = new();
    /// <summary>
    /// Paging is 1-based, and TotalPages starts at 1 so an empty result still counts as one page.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _totalPages = 1;
    /// <summary>
    /// Initial text for an empty result, before any page has been computed.
    /// </summary>
    [ObservableProperty] private string _pageSummaryDisplay = "Affichage de 0 à 0 sur 0 écritures";

    /// <summary>
    /// Each option starts with a short journal code followed by a dash and its label. The default
    /// selection below must match one of these strings exactly.
    /// </summary>
    public ObservableCollection<string> AvailableJournals { get; } = new()
    {
        "VT — Ventes", "AC — Achats", "CAI — Caisse", "BQ — Banque", "MM — Mobile Money", "OD — Opérations diverses"
    };

    [ObservableProperty] private string _selectedJournalOption = "VT — Ventes";
    [ObservableProperty] private ObservableCollection<JournalEntry> _journalEntries = new();
    [ObservableProperty] private ObservableCollection<string> _glAccountsList = new();
    [ObservableProperty] private string _selectedGlAccount = "Tous les comptes";
    [ObservableProperty] private ObservableCollection<GeneralLedgerAccountSection> _generalLedgerSections = new();
    [ObservableProperty] private string _glTiersFilter = string.Empty;
    /// <summary>
    /// The first option covers all classes 1 to 7; the rest follow class number order.
    /// </summary>
    public ObservableCollection<string> ClassFilterOptions { get; } = new()
    {
        "Toutes les classes (1 à 7)", "Classe 1 : Capitaux", "Classe 2 : Immobilisations", "Classe 3 : Stocks",
        "Classe 4 : Tiers", "Classe 5 : Trésorerie", "Classe 6 : Charges", "Classe 7 : Produits"
    };
    [ObservableProperty] private string _selectedClassFilter = "Toutes les classes (1 à 7)";
    /// <summary>
    /// Starts true, so only accounts that have movements are listed by default.
    /// </summary>
    [ObservableProperty] private bool _onlyAccountsWithMovements = true;
    [ObservableProperty] private ObservableCollection<TrialBalanceRow> _balanceRows = new();
    [ObservableProperty] private bool _isBalanceEquilibree = true;
    [ObservableProperty] private ObservableCollection<VatRateSummaryRow> _vatRates = new();
    /// <summary>
    /// The full VAT detail list is kept apart from the filtered list, so changing the filter does
    /// not lose rows.
    /// </summary>
    [ObservableProperty] private ObservableCollection<VatEntryDetailRow> _allVatEntries = new();
    [ObservableProperty] private ObservableCollection<VatEntryDetailRow> _filteredVatEntries = new();
    [ObservableProperty] private string _selectedVatFilter = "Toutes les écritures";
    /// <summary>
    /// The two specific options name the collected (4431) and recoverable (4452) VAT accounts. The
    /// first option shows every entry.
    /// </summary>
    public ObservableCollection<string> VatFilterOptions { get; } = new()
    {
        "Toutes les écritures", "TVA collectée (4431)", "TVA récupérable (4452)"
    };
    [ObservableProperty] private bool _canLiquidateVat = true;
    /// <summary>
    /// Choosing between the current fiscal year and the page's own date range for the financial
    /// statements.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _financialPeriodOptions = new()
    {
        "Exercice en cours (par défaut)", "Période personnalisée (de la page)"
    };
    [ObservableProperty] private string _selectedFinancialPeriodOption = "Exercice en cours (par défaut)";
    [ObservableProperty] private bool _canEstimateStock = true;
    /// <summary>
    /// A change here also raises a notification for HasPartialYearNotice.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasPartialYearNotice))] private string _partialYearNotice = string.Empty;
    [ObservableProperty] private ObservableCollection<IncomeStatementItem> _incomeStatementItems = new();
    [ObservableProperty] private ObservableCollection<BalanceSheetLine> _actifLines = new();
    [ObservableProperty] private ObservableCollection<BalanceSheetLine> _passifLines = new();
    [ObservableProperty] private string _lockedPeriodBadgeText = "Période verrouillée";
    [ObservableProperty] private bool _hasOpenFiscalYear = true;
    [ObservableProperty] private string _currentFiscalYearTitle = string.Empty;
    /// <summary>
    /// Null means no report request is waiting. Otherwise it holds the target tab, day-level bounds
    /// and the year-end financial statement flag.
    /// </summary>
    private (int tabIndex, DateTime start, DateTime end, bool fsFinAnnuel)? _pendingReport;

    public AccountingViewModel()
    {
        // Runs once at construction so the dates follow the default period option.
        UpdatePeriodDates();
    }

    /// <summary>
    /// Only stores the request; nothing is loaded here.
    /// </summary>
    public void RequestFromReports(int tab, DateTime start, DateTime end, bool balanceSheet)
    {
        // .Date drops the time of day, so 14:30 on a given day becomes midnight of that day. A
        // later call replaces any request that is still pending.
        _pendingReport = (tab, start.Date, end.Date, balanceSheet);
    }
}
