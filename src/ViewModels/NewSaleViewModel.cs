/*
 * Drives a point-of-sale screen: a catalogue filtered by category and search text, a cart of
 * SaleCartLineItem lines, totals and change computed from that cart, then checkout, stored drafts
 * and receipt printing. Products reach the cart through AddProductAsync, the scan handler or draft
 * resumption, which go through AddProductVariantAsync or SaleCartLineItem.Create and hook each
 * line's LineChanged to RecalculateTotals, which in turn feeds UpdatePaymentState. Database work
 * opens a short-lived AppDbContext per call, while dialogs, confirmations and printing come
 * through delegate properties the view assigns; several commands skip their step when their
 * delegate is null. The _isCheckingOut and _isPrinting flags are shared by checkout and printing
 * so the two never overlap, and they drive CanEncaisser and CanPrintReceipt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Services.Scanning;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class NewSaleViewModel : ViewModelBase
    {
        /// <summary>
        /// Enabled only while no checkout or print is running, and only when there is something to
        /// print: the current cart as a provisional receipt or, once the cart is empty, the last
        /// committed sale as a reprint. Because this is a computed property, code that changes
        /// _isCheckingOut, _isPrinting or the cart raises its change by hand, as RecalculateTotals
        /// and the checkout and print methods do.
        /// </summary>
        public bool CanPrintReceipt
        {
            get
            {
                return !_isCheckingOut && !_isPrinting && (CartLines.Count > 0 || LastCompletedSale != null);
            }
        }

        /// <summary>
        /// Only an administrator may change the sale date; with no user signed in this is false.
        /// The chosen day is combined with the current time of day at checkout.
        /// </summary>
        public bool CanEditSaleDate => CurrentSession.CurrentUser?.IsAdmin ?? false;

        /// <summary>
        /// Reprices a line for the selected customer's tariff grid. The supplements of the chosen
        /// options are summed (zero when Options is null) and passed with the line quantity; the
        /// variant is passed only for a product with variants. Only the unit price of the returned
        /// pair is kept and written to PrixUnitaire. In this class it is called only right after a
        /// line is created by SaleCartLineItem.Create.
        /// </summary>
        private void ApplyCustomerTier(SaleCartLineItem line, Product product, ProductVariant variant)
        {
            decimal optionsSupplement = line.Options?.Sum(o => o.Supplement) ?? 0m;
            var (unit, _) = PricingAndPromotionService.ResolveUnitPrice(
                product,
                product.HasVariants ? variant : null,
                line.Quantite,
                SelectedCustomer?.TarifGrille,
                optionsSupplement);
            line.PrixUnitaire = unit;
        }

        /// <summary>
        /// Refreshes the credit figures for the selected customer. A named customer gets its credit
        /// limit and a due balance read from the database; a null customer or one flagged
        /// IsClientComptant gets a zero balance and no limit. If the balance query throws, the
        /// error is logged and the balance text becomes "Indisponible" instead of a figure. Runs
        /// from OnSelectedCustomerChanged and after a credit note, so the figures follow the
        /// selection.
        /// </summary>
        public void UpdateCustomerDueBalance()
        {
            if (SelectedCustomer != null && !SelectedCustomer.IsClientComptant)
            {
                CustomerCreditLimit = SelectedCustomer.PlafondCredit;
                FormattedCustomerCreditLimit = SelectedCustomer.FormattedPlafondCredit;

                try
                {
                    using var db = new AppDbContext();
                    CustomerDueBalance = SaleService.GetCustomerDueBalance(SelectedCustomer.Id, db);
                    CustomerHasDueBalance = CustomerDueBalance > 0;
                    FormattedCustomerDueBalance = AppConfig.FormatAmount(CustomerDueBalance);
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "NewSaleViewModel.UpdateCustomerDueBalance");
                    CustomerDueBalance = 0;
                    CustomerHasDueBalance = true;
                    FormattedCustomerDueBalance = "Indisponible";
                }
            }
            else
            {
                CustomerDueBalance = 0;
                CustomerHasDueBalance = false;
                FormattedCustomerDueBalance = "0 FCFA";
                CustomerCreditLimit = null;
                FormattedCustomerCreditLimit = "Non plafonné";
            }
        }

        /// <summary>
        /// Selects a customer that may come from outside the list, such as one just created. When
        /// an entry with the same Id is already loaded, that instance is selected so the selection
        /// refers to an item of Customers; otherwise the customer is appended first. Either way
        /// OnSelectedCustomerChanged then refreshes the balance and payment state.
        /// </summary>
        public void SelectCustomer(Customer customer)
        {
            var existing = Customers.FirstOrDefault(c => c.Id == customer.Id);
            if (existing != null)
            {
                SelectedCustomer = existing;
            }
            else
            {
                Customers.Add(customer);
                SelectedCustomer = customer;
            }
        }

        // Seller Info
        public string CurrentSellerName => CurrentSession.CurrentUser?.Nom ?? AppConfig.CompanyName;
        /// <summary>
        /// With no user signed in, the company name and an administrator label stand in;
        /// CurrentSellerName appears in the audit log lines written at checkout and on cart
        /// receipts.
        /// </summary>
        public string CurrentSellerRole => CurrentSession.CurrentUser?.Role ?? "Administrateur";

        // Cart
        public bool IsCartEmpty => CartLines.Count == 0;
        /// <summary>
        /// Both are derived from CartLines and are not raised when the collection changes, so
        /// RecalculateTotals announces them after every cart edit.
        /// </summary>
        public bool IsCartNotEmpty => CartLines.Count > 0;
        /// <summary>
        /// Checkout needs no run in progress, a non-empty cart and, only when the configuration
        /// requires an open session to sell, an active cash session. EncaisserCoreAsync checks the
        /// cart and the session again and reports a message if either fails.
        /// </summary>
        public bool CanEncaisser => !_isCheckingOut && !_isPrinting && IsCartNotEmpty && (!AppConfig.RequireOpenSessionToSell || ActiveCashSession != null);
        /// <summary>
        /// The account list is shown only for non-cash modes and only when RefreshTreasuryAccounts
        /// found at least one account of the matching type.
        /// </summary>
        public bool ShowTreasuryAccountSelector => !IsCashSelected && TreasuryAccounts.Count > 0;

        // Category Selection UI Helpers
        public bool IsTousSelected => SelectedCategory == "Tous";
        /// <summary>
        /// Flags for the category buttons; each compares SelectedCategory exactly and
        /// case-sensitively, and two of them accept either of two labels. OnSelectedCategoryChanged
        /// raises all of them whenever the category changes.
        /// </summary>
        public bool IsOrdinateursSelected => SelectedCategory == "Ordinateurs";
        public bool IsImprimantesSelected => SelectedCategory == "Imprimantes";
        public bool IsAccessoiresSelected => SelectedCategory == "Accessoires";
        public bool IsReseauSelected => SelectedCategory == "Réseaux" || SelectedCategory == "Réseau";
        public bool IsAutresSelected => SelectedCategory == "Autres" || SelectedCategory == "Consommables";

        // Payment Selection UI Helpers
        public bool IsCashSelected => SelectedPaymentMode == "Espèces";
        /// <summary>
        /// These compare against the labels held in PaymentModes, so SelectedPaymentMode must carry
        /// one of those exact strings; cash detection here, in UpdatePaymentState and at checkout
        /// relies on the literal "Espèces".
        /// </summary>
        public bool IsMobileMoneySelected => SelectedPaymentMode == "Mobile Money";
        public bool IsBankTransferSelected => SelectedPaymentMode == "Virement bancaire";
        public bool IsChequeSelected => SelectedPaymentMode == "Chèque";
        public bool IsAutreSelected => SelectedPaymentMode == "Autre";

        /// <summary>
        /// Callbacks set by the view to open dialogs, confirm, ask for a reason, show messages and
        /// print. Where one is left null, the commands that use it skip that step: the return,
        /// pending-draft, new-customer and cash-session commands do nothing, and serial-number
        /// selection adds nothing.
        /// </summary>
        public Func<Task<Customer>> ShowAddCustomerDialogAsync { get; set; }
        public Func<Product, int?, IEnumerable<int>, Task<List<SerialNumber>>> ShowSelectSerialNumbersDialogAsync { get; set; }
        public Func<Task<Sale>> ShowPendingSalesDialogAsync { get; set; }
        public Func<Sale, Task> ShowSaleSuccessDialogAsync { get; set; }
        public Func<Sale, Task> PrintReceiptCallbackAsync { get; set; }
        public Func<Sale, Task> PrintInvoiceCallbackAsync { get; set; }
        public Func<string, Task<bool>> ConfirmAsync { get; set; }
        public Func<string, Task<string>> PromptReasonAsync { get; set; }
        public Func<string, Task> ShowMessageAsync { get; set; }
        public Func<Task<CashSession>> ShowOpenSessionDialogAsync { get; set; }
        public Func<Task<CreditNote>> ShowReturnCreditNoteDialogAsync { get; set; }
        public Action FocusSearchAction { get; set; }
        /// <summary>
        /// RequestClose asks the host to close the screen, SaleCompleted carries each committed
        /// sale, and SalesDataChanged tells listeners that stored sales changed after a credit note
        /// or a new draft.
        /// </summary>
        public event Action<bool> RequestClose;
        public event Action<Sale> SaleCompleted;
        public event Action SalesDataChanged;

        /// <summary>
        /// Generated as OpenReturnCreditNoteCommand. Only a confirmed credit note (a non-null
        /// result) reloads the catalogue, refreshes the customer's due balance and raises
        /// SalesDataChanged; a cancelled dialog changes nothing.
        /// </summary>
        [RelayCommand]
        public async Task OpenReturnCreditNoteAsync()
        {
            if (ShowReturnCreditNoteDialogAsync != null)
            {
                var creditNote = await ShowReturnCreditNoteDialogAsync();
                if (creditNote != null)
                {
                    LoadCategoriesAndProducts();
                    UpdateCustomerDueBalance();
                    SalesDataChanged?.Invoke();
                }
            }
        }



        /// <summary>
        /// The parameterless constructor loads data; calling the other one with false builds an
        /// instance with no database access and no session subscription.
        /// </summary>
        public NewSaleViewModel() : this(loadData: true)
        {
        }
        /// <summary>
        /// Printing delegate handed to PosReceiptService.TryPrintAsync; it defaults to
        /// PosReceiptService.PrintAsync and can be replaced to send receipts elsewhere.
        /// </summary>
        public Func<DocumentModel, Task<PrintResult>> PrintDocumentAsync { get; set; } = PosReceiptService.PrintAsync;
        /// <summary>
        /// Full sellable catalogue, sorted by name and loaded untracked. ApplyCatalogFilter copies
        /// a filtered subset into CatalogProducts, and the scan handler searches it by barcode and
        /// reference. Only LoadCategoriesAndProducts replaces it, as a whole list.
        /// </summary>
        private System.Collections.Generic.List<Product> _allCatalogProducts = new System.Collections.Generic.List<Product>();
        /// <summary>
        /// Ids of products that have option groups; membership decides whether the options dialog
        /// is shown and is passed to SaleCartLineItem.Create as the has-groups flag.
        /// </summary>
        private System.Collections.Generic.HashSet<int> _productsWithOptions = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Each [ObservableProperty] field generates a public property (SaleDate from _saleDate)
        /// with On…Changed partial hooks; the hooks below make search, category, discount, payment
        /// mode and amount-received changes take effect at once.
        /// </summary>
        [ObservableProperty]
        private DateTimeOffset? _saleDate = DateTimeOffset.Now;
        public ObservableCollection<Customer> Customers { get; } = new ObservableCollection<Customer>();
        [ObservableProperty]
        private string _formattedCustomerDueBalance = "0 FCFA";
        [ObservableProperty]
        private string _formattedCustomerCreditLimit = "Non plafonné";
        [ObservableProperty]
        private string _searchProductText = string.Empty;
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>();
        [ObservableProperty]
        private string _selectedCategory = "Tous";
        public ObservableCollection<Product> CatalogProducts { get; } = new ObservableCollection<Product>();
        public ObservableCollection<SaleCartLineItem> CartLines { get; } = new ObservableCollection<SaleCartLineItem>();
        [ObservableProperty]
        private string _globalDiscountType = "%";
        /// <summary>
        /// The discount type strings are compared literally: "%" is the value ResetForm restores
        /// and the one the seller limit check at checkout tests.
        /// </summary>
        public ObservableCollection<string> DiscountTypes { get; } = new ObservableCollection<string> { "%", "FCFA" };
        public ObservableCollection<string> PaymentModes { get; } = new ObservableCollection<string> { "Espèces", "Mobile Money", "Virement bancaire", "Chèque", "Autre" };
        [ObservableProperty]
        private string _selectedPaymentMode = "Espèces";
        [ObservableProperty]
        private string _selectedMobileMoneyProvider = "Orange Money";
        /// <summary>
        /// Provider names for mobile payments; the chosen one is appended to the stored payment
        /// mode label at checkout and used to auto-select the matching treasury account.
        /// </summary>
        public ObservableCollection<string> MobileMoneyProviders { get; } = new ObservableCollection<string> { "Orange Money", "MTN MoMo", "Moov Money", "Wave" };
        public ObservableCollection<Account> TreasuryAccounts { get; } = new ObservableCollection<Account>();
        [ObservableProperty]
        private string _transactionReference = string.Empty;
        /// <summary>
        /// Per-rate VAT totals rebuilt from SaleService.CalculateTotals on each recalculation and
        /// cleared when the cart is empty.
        /// </summary>
        public ObservableCollection<TvaSummaryItem> TvaBreakdown { get; } = new ObservableCollection<TvaSummaryItem>();
        [ObservableProperty]
        private string _formattedSousTotalHT = "0 FCFA";
        [ObservableProperty]
        private string _formattedTotalTVA = "0 FCFA";
        [ObservableProperty]
        private string _formattedTotalRemise = "0 FCFA";
        [ObservableProperty]
        private string _formattedTotalTTC = "0 FCFA";
        [ObservableProperty]
        private string _formattedResteAPayer = "0 FCFA";
        [ObservableProperty]
        private string _formattedMonnaieRendue = "0 FCFA";
        [ObservableProperty]
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Setting this runs OnSelectedCustomerChanged, which reloads the credit figures and
        /// re-evaluates the payment state.
        /// </summary>
        [ObservableProperty]
        private Customer _selectedCustomer;
        [ObservableProperty]
        private decimal _customerDueBalance;
        [ObservableProperty]
        private bool _customerHasDueBalance;
        [ObservableProperty]
        private decimal? _customerCreditLimit;
        [ObservableProperty]
        private decimal _globalDiscountValue;
        [ObservableProperty]
        private SaleCartLineItem _selectedCartLine;
        /// <summary>
        /// Current cash session, set only by CheckCashSessionStateAsync; its Id is stored on
        /// committed sales and on drafts.
        /// </summary>
        [ObservableProperty]
        private CashSession _activeCashSession;
        /// <summary>
        /// True when the configuration requires an open session and none is active, so the view can
        /// offer to open one.
        /// </summary>
        [ObservableProperty]
        private bool _isCashSessionClosedAndRequired;
        /// <summary>
        /// Lazy cache of active bank and mobile-money accounts, filled on the first non-cash
        /// selection. A failed load leaves an empty list, which is not null, so the load is not
        /// tried again while this instance lives.
        /// </summary>
        private List<Account> _allTreasuryAccounts;
        [ObservableProperty]
        private Account _selectedTreasuryAccount;
        /// <summary>
        /// MontantRecu is the cash handed over; MontantPaye, MonnaieRendue and ResteAPayer are
        /// derived from it and TotalTTC by UpdatePaymentState and are not meant to be set on their
        /// own.
        /// </summary>
        [ObservableProperty]
        private decimal _montantRecu;
        [ObservableProperty]
        private decimal _monnaieRendue;
        [ObservableProperty]
        private decimal _montantPaye;
        [ObservableProperty]
        private decimal _resteAPayer;
        [ObservableProperty]
        private bool _isPartialPayment;
        [ObservableProperty]
        private decimal _sousTotalHT;
        [ObservableProperty]
        private decimal _totalTVA;
        [ObservableProperty]
        private decimal _totalRemise;
        [ObservableProperty]
        private decimal _totalTTC;
        [ObservableProperty]
        private bool _isStatusError;
        /// <summary>
        /// Number of sales stored with status "Brouillon", refreshed at load and after drafts are
        /// saved or resumed.
        /// </summary>
        [ObservableProperty]
        private int _pendingDraftsCount;
        [ObservableProperty]
        private bool _isSaleCompleted;
        /// <summary>
        /// Last committed sale, kept after the form resets so its receipt can be reprinted and its
        /// invoice printed.
        /// </summary>
        [ObservableProperty]
        private Sale _lastCompletedSale;

        /// <summary>
        /// With loadData false the constructor stops here: nothing is read and SessionChanged is
        /// not subscribed.
        /// </summary>
        public NewSaleViewModel(bool loadData)
        {
            if (!loadData)
            {
                return;
            }
            // The check is posted to the UI thread so that the observable properties it sets
            // change there, whichever thread raises SessionChanged.
            CashRegisterService.SessionChanged += delegate
            {
                Dispatcher.UIThread.Post(delegate
                {
                    _ = this.CheckCashSessionStateAsync();
                });
            };
            LoadInitialData();
        }

        /// <summary>
        /// A customer change affects both the credit figures and, through UpdatePaymentState, the
        /// paid and remaining amounts.
        /// </summary>
        partial void OnSelectedCustomerChanged(Customer value)
        {
            UpdateCustomerDueBalance();
            UpdatePaymentState();
        }

        partial void OnSearchProductTextChanged(string value)
        {
            ApplyCatalogFilter();
        }

        /// <summary>
        /// Every category flag is raised, since any of them may have flipped, and then the
        /// catalogue is filtered again.
        /// </summary>
        partial void OnSelectedCategoryChanged(string value)
        {
            OnPropertyChanged(nameof(IsTousSelected));
            OnPropertyChanged(nameof(IsOrdinateursSelected));
            OnPropertyChanged(nameof(IsImprimantesSelected));
            OnPropertyChanged(nameof(IsAccessoiresSelected));
            OnPropertyChanged(nameof(IsReseauSelected));
            OnPropertyChanged(nameof(IsAutresSelected));
            ApplyCatalogFilter();
        }

        /// <summary>
        /// Changing either part of the global discount recomputes the totals at once, including
        /// when ResetForm restores the defaults.
        /// </summary>
        partial void OnGlobalDiscountValueChanged(decimal value)
        {
            RecalculateTotals();
        }

        partial void OnGlobalDiscountTypeChanged(string value)
        {
            RecalculateTotals();
        }

        /// <summary>
        /// Raises each payment flag, reloads the account list for the new mode and recomputes the
        /// paid and change amounts, which follow different rules for cash and other modes.
        /// </summary>
        partial void OnSelectedPaymentModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsCashSelected));
            OnPropertyChanged(nameof(IsMobileMoneySelected));
            OnPropertyChanged(nameof(IsBankTransferSelected));
            OnPropertyChanged(nameof(IsChequeSelected));
            OnPropertyChanged(nameof(IsAutreSelected));
            RefreshTreasuryAccounts();
            UpdatePaymentState();
        }

        /// <summary>
        /// A provider change only matters for mobile payments, where it re-selects the operator's
        /// account; in other modes it is ignored, and choosing mobile money later refreshes the
        /// accounts anyway.
        /// </summary>
        partial void OnSelectedMobileMoneyProviderChanged(string value)
        {
            if (IsMobileMoneySelected)
            {
                RefreshTreasuryAccounts();
            }
        }

        /// <summary>
        /// Every edit of the amount received recomputes change and remaining balance.
        /// </summary>
        partial void OnMontantRecuChanged(decimal value)
        {
            UpdatePaymentState();
        }

        /// <summary>
        /// Reads the active session and derives whether selling is blocked; the two availability
        /// flags are raised by hand because they are computed properties.
        /// </summary>
        public async Task CheckCashSessionStateAsync()
        {
            var session = await CashRegisterService.GetActiveSessionAsync();
            ActiveCashSession = session;
            IsCashSessionClosedAndRequired = AppConfig.RequireOpenSessionToSell && ActiveCashSession == null;
            OnPropertyChanged(nameof(CanEncaisser));
            OnPropertyChanged(nameof(CanPrintReceipt));
        }

        /// <summary>
        /// Opens the session dialog and, when a session was opened, re-reads the active session
        /// from the service rather than using the returned object.
        /// </summary>
        [RelayCommand]
        public async Task OpenCashSessionAsync()
        {
            if (ShowOpenSessionDialogAsync != null)
            {
                var session = await ShowOpenSessionDialogAsync();
                if (session != null)
                {
                    await CheckCashSessionStateAsync();
                }
            }
        }

        /// <summary>
        /// The session check is started without awaiting it, so it may finish after the loads
        /// below. Loading customers also selects the default customer; the catalogue, draft count
        /// and empty totals follow.
        /// </summary>
        public void LoadInitialData()
        {
            _ = CheckCashSessionStateAsync();
            LoadCustomers();
            LoadCategoriesAndProducts();
            UpdatePendingDraftsCount();
            RecalculateTotals();
        }
        /// <summary>
        /// Loads active customers by name and preselects the one named "Client comptant" in any
        /// case, else the first; with no active customer the selection becomes null. The selection
        /// change refreshes the credit figures and payment state.
        /// </summary>
        public void LoadCustomers()
        {
            using var db = new AppDbContext();
            var list = db.Customers.Where(c => c.Actif).OrderBy(c => c.Nom).ToList();
            Customers.Clear();
            foreach (var c in list)
            {
                Customers.Add(c);
            }
            SelectedCustomer = Customers.FirstOrDefault(c => c.Nom.Equals("Client comptant", StringComparison.OrdinalIgnoreCase)) ?? Customers.FirstOrDefault();
        }

        /// <summary>
        /// Reloads the sellable catalogue and the option-group product ids from one context, then
        /// rebuilds Categories as "Tous" followed by the distinct non-blank category names in
        /// order. Distinct uses the default case-sensitive comparison, so names differing only in
        /// case both appear. The current search and category are reapplied at the end, so a reload
        /// after a sale keeps the user's filter.
        /// </summary>
        public void LoadCategoriesAndProducts()
        {
            using var db = new AppDbContext();
            _allCatalogProducts = Services.Catalog.ProductService.Sellable(db.Products.AsNoTracking())
                .OrderBy(p => p.Name).ToList();
            _productsWithOptions = Services.Catalog.OptionService.ProductsWithOptionsAsync(db).GetAwaiter().GetResult();
            var categories = _allCatalogProducts.Select(p => p.Categorie)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();
            Categories.Clear();
            Categories.Add("Tous");
            foreach (var cat in categories)
            {
                Categories.Add(cat);
            }
            ApplyCatalogFilter();
        }
        /// <summary>
        /// Counts stored drafts; on a database error the previous count stays and the error is only
        /// logged.
        /// </summary>
        public void UpdatePendingDraftsCount()
        {
            try
            {
                using var db = new AppDbContext();
                PendingDraftsCount = db.Sales.Count(s => s.Statut == "Brouillon");
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "NewSaleViewModel");
            }
        }
        /// <summary>
        /// Command behind the category buttons; the change hook of SelectedCategory does the
        /// refiltering.
        /// </summary>
        [RelayCommand]
        private void SelectCategory(string category)
        {
            SelectedCategory = category;
        }
        /// <summary>
        /// Rebuilds CatalogProducts from the cached catalogue. A blank category or "Tous" skips the
        /// category filter; otherwise categories match ignoring case. A trimmed, non-blank search
        /// keeps products whose name, reference or barcode contains it ignoring case, so "cable"
        /// matches "Cable USB". Both filters must pass.
        /// </summary>
        private void ApplyCatalogFilter()
        {
            CatalogProducts.Clear();
            var q = SearchProductText?.Trim();
            string cat = SelectedCategory;
            IEnumerable<Product> filtered = _allCatalogProducts.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(cat) && cat != "Tous")
            {
                filtered = filtered.Where(p => string.Equals(p.Categorie, cat, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(q))
            {
                filtered = filtered.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Reference.Contains(q, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(p.CodeBarre) && p.CodeBarre.Contains(q, StringComparison.OrdinalIgnoreCase)));
            }
            foreach (Product product in filtered)
            {
                CatalogProducts.Add(product);
            }
        }

        /// <summary>
        /// Entry point for a catalogue click. An out-of-stock product is refused with a message;
        /// for a product with variants the picker must be set, and a cancelled pick (null) adds
        /// nothing. Everything else goes through AddProductVariantAsync, with a null variant for a
        /// plain product.
        /// </summary>
        [RelayCommand]
        public async Task AddProductAsync(Product product)
        {
            if (product == null) return;

            StatusMessage = string.Empty;
            IsStatusError = false;

            if (product.IsRupture)
            {
                StatusMessage = $"L'article {product.Name} est en rupture de stock.";
                IsStatusError = true;
                return;
            }

            ProductVariant variant = null;
            if (product.HasVariants)
            {
                if (ShowVariantPickerAsync == null)
                {
                    StatusMessage = $"Choisissez la variante de {product.Name}.";
                    IsStatusError = true;
                    return;
                }
                variant = await ShowVariantPickerAsync(product);
                if (variant == null) return;
            }

            await AddProductVariantAsync(product, variant);
        }

        /// <summary>
        /// Handles Enter in the search box as a scan. The text is first mapped to a known code,
        /// then tried in turn as a variant barcode, a product barcode or reference, and a serial
        /// number in stock; the first match adds to the cart and clears the box. When nothing
        /// matches, the text stays in the box and the catalogue remains filtered by it.
        /// </summary>
        [RelayCommand]
        public async Task HandleBarcodeOrSearchEnterAsync()
        {
            var query = SearchProductText?.Trim();
            if (string.IsNullOrWhiteSpace(query)) return;

            // Décode d'abord le code scanné en référence connue.
            await using (var scanDb = new AppDbContext())
            {
                query = await ScanCodeService.ToKnownCodeAsync(scanDb, query);
            }

            // 1) Lecture d'un code-barres de VARIANTE → ajout direct.
            using (var variantDb = new AppDbContext())
            {
                var match = await VariantService.FindByCodeAsync(variantDb, query, includeArchived: false);
                // A variant match counts only for a product with variants that is in the loaded
                // sellable catalogue; the catalogue instance, not the one from the lookup, is
                // added to the cart.
                var matchedProduct = match != null && match.Product.HasVariants
                    ? _allCatalogProducts.FirstOrDefault(product => product.Id == match.Product.Id)
                    : null;
                if (match != null && matchedProduct != null)
                {
                    StatusMessage = string.Empty;
                    IsStatusError = false;
                    await AddProductVariantAsync(matchedProduct, match.Variant);
                    SearchProductText = string.Empty;
                    return;
                }
            }

            // 2) Lecture d'un code-barres ARTICLE ou d'une référence saisie.
            var product = _allCatalogProducts.FirstOrDefault(product => string.Equals(product.CodeBarre, query, StringComparison.OrdinalIgnoreCase)
                || string.Equals(product.Reference, query, StringComparison.OrdinalIgnoreCase));
            // Barcode and reference are compared whole and ignoring case, unlike the partial match
            // of the catalogue filter; only when neither matches is the serial-number lookup
            // tried.
            if (product == null)
            {
                // 3) Code-barres d'un NUMÉRO DE SÉRIE unique → ajout direct.
                using var scanDb = new AppDbContext();
                // Both sides are upper-cased, so "sn-001" finds "SN-001"; only units with status
                // "En stock" count, and the first match is taken.
                var upperQuery = query.ToUpperInvariant();
                var exactSerial = scanDb.SerialNumbers.Include(s => s.Product)
                    .FirstOrDefault(s => s.Statut == "En stock" && s.Numero.ToUpper() == upperQuery);
                // An archived product is skipped even when the unit is in stock. The variant is
                // loaded only for a product with variants whose unit records one.
                if (exactSerial?.Product != null && !exactSerial.Product.IsArchived)
                {
                    var serialProduct = exactSerial.Product;
                    var serialVariant = serialProduct.HasVariants && exactSerial.VariantId.HasValue
                        ? scanDb.ProductVariants.AsNoTracking().FirstOrDefault(v => v.Id == exactSerial.VariantId.Value)
                        : null;
                    var serialVariantId = serialVariant?.Id;
                    var serialOptions = new List<SaleOptionInput>();
                    bool serialHasGroups = _productsWithOptions.Contains(serialProduct.Id);
                    // For a product with option groups the options dialog runs with no
                    // preselection; cancelling it abandons the scan with the text still in the
                    // box.
                    if (serialHasGroups && ShowOptionsPickerAsync != null)
                    {
                        var sopts = await ShowOptionsPickerAsync(serialProduct, serialVariant, null);
                        if (sopts == null) return;
                        serialOptions = sopts;
                    }
                    // A unit joins an existing serial-tracked line only for the same product,
                    // variant and option key; a unit already on that line is not added twice, and
                    // the line's quantity is set to its serial count.
                    var existingSerialLine = CartLines.FirstOrDefault(l => l.IsFor(serialProduct.Id, serialVariantId, SaleCartLineItem.KeyOf(serialOptions)) && l.TracksSerialNumbers);
                    if (existingSerialLine != null)
                    {
                        if (!existingSerialLine.SerialNumbers.Any(s => s.Id == exactSerial.Id))
                        {
                            existingSerialLine.SerialNumbers.Add(exactSerial);
                            existingSerialLine.Quantite = existingSerialLine.SerialNumbers.Count;
                            existingSerialLine.NotifyCalculations();
                        }
                    }
                    else
                    {
                        // A new line starts with this single unit and quantity 1, priced for the
                        // customer's tier before its LineChanged is hooked to RecalculateTotals.
                        var line = SaleCartLineItem.Create(serialProduct, serialVariant, true, 1m, serialOptions, serialHasGroups);
                        ApplyCustomerTier(line, serialProduct, serialVariant);
                        line.SerialNumbers = new System.Collections.Generic.List<SerialNumber> { exactSerial };
                        line.LineChanged += RecalculateTotals;
                        CartLines.Add(line);
                    }
                    SearchProductText = string.Empty;
                    RecalculateTotals();
                    return;
                }

                // No variant, product, reference or serial matched, so nothing is added.
                return;
            }

            // A product found by code goes through the same stock, variant and option checks as a
            // catalogue click.
            await AddProductAsync(product);
            SearchProductText = string.Empty;
        }

        /// <summary>
        /// Invokes the view's focus action when one is set.
        /// </summary>
        [RelayCommand]
        private void FocusSearchInput()
        {
            FocusSearchAction?.Invoke();
        }
        /// <summary>
        /// The handler is detached before removal so the removed line can no longer start a
        /// recalculation; a null line is ignored.
        /// </summary>
        [RelayCommand]
        private void RemoveLine(SaleCartLineItem line)
        {
            if (line != null)
            {
                line.LineChanged -= RecalculateTotals;
                CartLines.Remove(line);
                RecalculateTotals();
            }
        }

        /// <summary>
        /// After the dialog creates a customer, the list is reloaded and the new entry selected by
        /// Id, falling back to the returned object when it is not among the active customers.
        /// </summary>
        [RelayCommand]
        private async Task OpenAddNewCustomerAsync()
        {
            if (ShowAddCustomerDialogAsync != null)
            {
                var newCustomer = await ShowAddCustomerDialogAsync();
                if (newCustomer != null)
                {
                    LoadCustomers();
                    SelectedCustomer = Customers.FirstOrDefault(c => c.Id == newCustomer.Id) ?? newCustomer;
                }
            }
        }
        /// <summary>
        /// Projects cart lines to service inputs in cart order; RecalculateTotals relies on that
        /// order to map results back to lines by index.
        /// </summary>
        private System.Collections.Generic.List<SaleLineInput> BuildSaleLineInputs()
        {
            return CartLines.Select(l => new SaleLineInput
            {
                ProductId = l.ProductId,
                VariantId = l.VariantId,
                Options = l.Options,
                ProductName = l.ProductName,
                Reference = l.Reference,
                Quantite = l.Quantite,
                PrixUnitaireTTC = l.PrixUnitaire,
                CoutAchatUnitaire = l.CoutAchatUnitaire,
                TauxTva = l.TauxTva,
                RemiseLigneTTC = l.LineRemiseTTC,
                TracksSerialNumbers = l.TracksSerialNumbers,
                SerialNumbers = l.SerialNumbers,
                PartRemiseGlobale = l.PartRemiseGlobale,
                NetFinalTTC = l.NetFinalTTC,
                NetFinalHT = l.NetFinalHT,
                NetFinalTVA = l.NetFinalTVA
            }).ToList();
        }

        /// <summary>
        /// Guard so that a call arriving while a recalculation is running, for instance through a
        /// line's LineChanged handler, returns at once instead of recursing.
        /// </summary>
        private bool _isRecalculating;

        /// <summary>
        /// Recomputes everything derived from the cart: emptiness and availability flags, per-line
        /// numbering and global-discount share, totals, VAT breakdown, their formatted text and the
        /// payment state. An empty cart zeroes the totals without calling the service. The finally
        /// block clears the guard even when the service throws.
        /// </summary>
        public void RecalculateTotals()
        {
            if (_isRecalculating) return;
            _isRecalculating = true;
            try
            {
                OnPropertyChanged(nameof(IsCartEmpty));
                OnPropertyChanged(nameof(IsCartNotEmpty));
                OnPropertyChanged(nameof(CanEncaisser));
                OnPropertyChanged(nameof(CanPrintReceipt));

                if (CartLines.Count == 0)
                {
                    SousTotalHT = 0;
                    TotalTVA = 0;
                    TotalRemise = 0;
                    TotalTTC = 0;
                    TvaBreakdown.Clear();
                    UpdateFormattedTotals();
                    UpdatePaymentState();
                    return;
                }

                // The inputs are rebuilt each time and the totals come from the service with the
                // global discount value and type, not from summing cart lines here.
                var inputLines = BuildSaleLineInputs();
                var result = SaleService.CalculateTotals(inputLines, GlobalDiscountValue, GlobalDiscountType);

                // Apply group/individual part to line items for UI display
                for (int i = 0; i < CartLines.Count; i++)
                {
                    // LineIndex is 1-based for display. Each line takes the PartRemiseGlobale of
                    // the input at the same index as it stands after CalculateTotals; the indexes
                    // match because BuildSaleLineInputs keeps cart order.
                    CartLines[i].LineIndex = i + 1;
                    CartLines[i].PartRemiseGlobale = inputLines[i].PartRemiseGlobale;
                    CartLines[i].NotifyCalculations(false);
                }

                SousTotalHT = result.SousTotalHT;
                TotalTVA = result.TotalTVA;
                TotalRemise = result.TotalRemise;
                TotalTTC = result.TotalTTC;

                TvaBreakdown.Clear();
                foreach (var item in result.TvaBreakdown)
                {
                    TvaBreakdown.Add(item);
                }

                UpdateFormattedTotals();
                UpdatePaymentState();
                OnPropertyChanged(nameof(CanEncaisser));
                OnPropertyChanged(nameof(CanPrintReceipt));
            }
            finally
            {
                _isRecalculating = false;
            }
        }
        /// <summary>
        /// Totals are shown with no decimals and the current culture's group separators, followed
        /// by the configured currency; 125000.4 becomes "125,000" under an English culture.
        /// </summary>
        private void UpdateFormattedTotals()
        {
            FormattedSousTotalHT = $"{SousTotalHT:N0} {AppConfig.Currency}";
            FormattedTotalTVA = $"{TotalTVA:N0} {AppConfig.Currency}";
            FormattedTotalRemise = $"{TotalRemise:N0} {AppConfig.Currency}";
            FormattedTotalTTC = $"{TotalTTC:N0} {AppConfig.Currency}";
        }

        /// <summary>
        /// Rebuilds the account list for the current payment mode. Cash clears the list and the
        /// selection. Otherwise accounts of type "MobileMoney" or "Banque" are taken from the
        /// cache, and the selection becomes the account matched to the chosen operator for mobile
        /// money, else the first listed account, else null.
        /// </summary>
        private void RefreshTreasuryAccounts()
        {
            TreasuryAccounts.Clear();
            if (IsCashSelected)
            {
                SelectedTreasuryAccount = null;
                OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
                return;
            }
            if (_allTreasuryAccounts == null)
            {
                try
                {
                    using var db = new AppDbContext();
                    _allTreasuryAccounts = db.Accounts.AsNoTracking()
                        .Where(a => a.Actif && (a.Type == "MobileMoney" || (a.Type == "Banque" && a.Numero != "521")))
                        .OrderBy(a => a.Numero)
                        .ToList();
                }
                catch
                {
                    _allTreasuryAccounts = new List<Account>();
                }
            }
            string targetType = IsMobileMoneySelected ? "MobileMoney" : "Banque";
            var filtered = _allTreasuryAccounts.Where(a => a.Type == targetType).ToList();
            foreach (var account in filtered)
            {
                TreasuryAccounts.Add(account);
            }
            // Sélection automatique du compte de l'opérateur choisi
            var auto = IsMobileMoneySelected
                ? AccountingService.MatchTreasuryAccountByOperator(filtered, SelectedMobileMoneyProvider)
                : null;
            SelectedTreasuryAccount = auto ?? filtered.FirstOrDefault();
            OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
        }

        /// <summary>
        /// Splits the total into paid, change and remaining. In cash, 12000 received on a 10000
        /// total pays 10000 with 2000 change; 6000 received pays 6000 and leaves 4000, marking the
        /// sale partial. Any other mode is taken as paying the full total, so ResteAPayer stays
        /// zero.
        /// </summary>
        private void UpdatePaymentState()
        {
            if (SelectedPaymentMode == "Espèces")
            {
                if (MontantRecu >= TotalTTC)
                {
                    MontantPaye = TotalTTC;
                    MonnaieRendue = MontantRecu - TotalTTC;
                    ResteAPayer = 0;
                    IsPartialPayment = false;
                }
                else
                {
                    MontantPaye = MontantRecu;
                    MonnaieRendue = 0;
                    ResteAPayer = Math.Max(0, TotalTTC - MontantRecu);
                    IsPartialPayment = ResteAPayer > 0;
                }
            }
            else
            {
                MontantPaye = TotalTTC;
                MonnaieRendue = 0;
                ResteAPayer = 0;
                IsPartialPayment = false;
            }

            FormattedMonnaieRendue = $"{MonnaieRendue:N0} {AppConfig.Currency}";
            FormattedResteAPayer = $"{ResteAPayer:N0} {AppConfig.Currency}";
        }

        /// <summary>
        /// Setting the mode runs OnSelectedPaymentModeChanged, which refreshes the flags, the
        /// accounts and the amounts.
        /// </summary>
        [RelayCommand]
        private void SetPaymentMode(string mode)
        {
            SelectedPaymentMode = mode;
        }

        /// <summary>
        /// Sets the received amount to the exact total, which leaves zero change.
        /// </summary>
        [RelayCommand]
        private void SetExactCashAmount()
        {
            MontantRecu = TotalTTC;
        }

        /// <summary>
        /// Replaces, rather than adds to, the received amount with the button's value. Parsing uses
        /// invariant culture with any number style, so "5000" and "5,000" both give 5000; an
        /// unparsable string leaves the amount unchanged.
        /// </summary>
        [RelayCommand]
        private void AddQuickCash(string amountStr)
        {
            if (decimal.TryParse(amountStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
            {
                MontantRecu = amount;
            }
        }

        /// <summary>
        /// While either flag is set, checkout and receipt printing are refused; each change is
        /// followed by raising CanEncaisser and CanPrintReceipt.
        /// </summary>
        private bool _isCheckingOut;
        private bool _isPrinting;

        /// <summary>
        /// A second invocation during a run returns at once; the flag is cleared in finally even
        /// when the core throws.
        /// </summary>
        [RelayCommand]
        public async Task EncaisserAsync()
        {
            if (_isCheckingOut || _isPrinting) return;
            _isCheckingOut = true;
            OnPropertyChanged(nameof(CanEncaisser));
            OnPropertyChanged(nameof(CanPrintReceipt));
            try
            {
                await EncaisserCoreAsync();
            }
            finally
            {
                _isCheckingOut = false;
                OnPropertyChanged(nameof(CanEncaisser));
                OnPropertyChanged(nameof(CanPrintReceipt));
            }
        }

        /// <summary>
        /// Checks the cart in a fixed order, then commits the sale and runs the post-sale steps.
        /// Each failed check sets StatusMessage with IsStatusError and returns before any database
        /// write: empty cart, closed session when one is required, payment rules, seller discount
        /// limits, price below cost.
        /// </summary>
        private async Task EncaisserCoreAsync()
        {
            StatusMessage = string.Empty;
            IsStatusError = false;

            if (CartLines.Count == 0)
            {
                StatusMessage = "Le panier est vide. Ajoutez des articles depuis le catalogue.";
                IsStatusError = true;
                return;
            }

            if (AppConfig.RequireOpenSessionToSell && ActiveCashSession == null)
            {
                StatusMessage = "La caisse est fermée. Veuillez ouvrir une session de caisse avant de valider la vente.";
                IsStatusError = true;
                return;
            }

            // Validate payment for cash client
            bool isClientComptant = SelectedCustomer == null || SelectedCustomer.Nom.Equals("Client comptant", StringComparison.OrdinalIgnoreCase);
            // A walk-in customer (no selection, or the name "Client comptant" in any case) must
            // hand over at least the total in cash; a named customer may pay part and leave a
            // balance but must enter a positive amount. Non-cash modes require a transaction
            // reference instead.
            if (SelectedPaymentMode == "Espèces")
            {
                if (isClientComptant && MontantRecu < TotalTTC)
                {
                    StatusMessage = "Pour un « Client comptant », le montant reçu doit être supérieur ou égal au total TTC.";
                    IsStatusError = true;
                    return;
                }
                if (MontantRecu <= 0)
                {
                    StatusMessage = "Veuillez saisir le montant reçu en espèces.";
                    IsStatusError = true;
                    return;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(TransactionReference))
                {
                    StatusMessage = "La référence de transaction (" + SelectedPaymentMode + ") est obligatoire.";
                    IsStatusError = true;
                    return;
                }
            }

            // Gestion des remises maximales autorisées pour les Vendeurs
            bool isSeller = CurrentSession.CurrentUser?.Role == "Vendeur";
            // The limits apply only to a user whose Role is exactly "Vendeur"; the global check
            // compares a percentage discount with the configured maximum.
            decimal maxAllowed = AppConfig.MaxSellerDiscountPercentage;

            if (isSeller)
            {
                // 1. Vérification remise globale
                if (GlobalDiscountType == "%" && GlobalDiscountValue > maxAllowed)
                {
                    Services.LoggerService.Log("Audit", $"Tentative de remise globale hors limite ({GlobalDiscountValue}%) par {CurrentSellerName}");
                    StatusMessage = $"Remise refusée : La remise globale dépasse la limite autorisée de {maxAllowed} % pour les vendeurs.";
                    IsStatusError = true;
                    return;
                }

                // 2. Vérification remises par ligne
                foreach (var line in CartLines)
                {
                    // The line discount becomes a percentage of the gross line amount: 1500 off a
                    // 10000 line is 15 %, refused when the maximum is 10. A zero gross amount
                    // counts as 0 % so there is no division by zero.
                    decimal percent = line.LineBrutTTC > 0 ? (line.LineRemiseTTC / line.LineBrutTTC) * 100m : 0;
                    if (percent > maxAllowed)
                    {
                        Services.LoggerService.Log("Audit", $"Tentative de remise ligne hors limite ({percent:F1}%) pour {line.ProductName} par {CurrentSellerName}");
                        StatusMessage = $"Remise refusée : La remise sur « {line.ProductName} » dépasse la limite autorisée de {maxAllowed} %.";
                        IsStatusError = true;
                        return;
                    }
                }
            }
            // Validation prix de vente inférieur au prix d'achat
            foreach (var line in CartLines)
            {
                // The unit price is treated as tax-included and brought to tax-excluded, rounded
                // to a whole amount, before comparing with the purchase cost: 11800 at 18 % gives
                // 10000. A seller is refused outright; other users are asked through ConfirmAsync
                // when it is set, declining ends the checkout and a confirmed override goes to the
                // audit log.
                decimal ht = line.TauxTva > 0
                    ? Math.Round(line.PrixUnitaire / (1m + line.TauxTva / 100m))
                    : line.PrixUnitaire;

                if (ht < line.CoutAchatUnitaire)
                {
                    if (isSeller)
                    {
                        StatusMessage = $"Prix trop bas pour l'article « {line.ProductName} ». La vente sous le prix d'achat n'est pas autorisée.";
                        IsStatusError = true;
                        return;
                    }
                    else
                    {
                        if (ConfirmAsync != null)
                        {
                            bool ok = await ConfirmAsync($"Avertissement : Le prix HT de « {line.ProductName} » ({ht:N0} FCFA) est inférieur au coût d'achat ({line.CoutAchatUnitaire:N0} FCFA).\n\nVoulez-vous quand même valider cette vente sous le coût ?");
                            if (!ok)
                            {
                                return;
                            }
                            Services.LoggerService.Log("Audit", $"Vente sous le coût confirmée pour « {line.ProductName} » par l'administrateur {CurrentSellerName}");
                        }
                    }
                }
            }

            try
            {
                // The inputs are rebuilt from the current cart, so the committed lines are the
                // ones just checked.
                var inputLines = BuildSaleLineInputs();

                // Mobile payments store the provider in parentheses after the mode. A single
                // payment entry carries the whole paid amount; the treasury account is attached
                // only for non-cash modes and the reference only when non-blank.
                string paymentMode = SelectedPaymentMode == "Mobile Money" ? $"{SelectedPaymentMode} ({SelectedMobileMoneyProvider})" : SelectedPaymentMode;
                var payments = new List<SalePaymentInput>
                {
                    new SalePaymentInput
                    {
                        Mode = paymentMode,
                        Montant = MontantPaye,
                        Reference = string.IsNullOrWhiteSpace(TransactionReference) ? null : TransactionReference,
                        TreasuryAccountId = IsCashSelected ? null : SelectedTreasuryAccount?.Id
                    }
                };

                // The picked day keeps the current time of day: an earlier day chosen and
                // validated at 14:30 is recorded at 14:30 on that day. With no date, today is
                // used.
                var selectedDate = SaleDate?.Date ?? DateTime.Today;
                var saleDate = selectedDate.Add(DateTime.Now.TimeOfDay);

                // Dérogations soumises au contrôle d'accès pendant UNE validation : une
                // caissière ne peut pas écouler les stocks périmés ni franchir un plafond.
                bool allowCreditLimitOverride = false;
                // Both overrides start off and are only switched on by the handlers below, for
                // this checkout alone. A non-null expiredReason makes the next attempt run inside
                // LotService.AllowExpired; while it is null, the using statement over null does
                // nothing.
                string expiredReason = null;
                Sale sale;

                // Retries the transaction until it commits or a handler gives up: an expired-lot
                // or credit-limit exception that the user overrides loops back with the override
                // set, and any refusal returns without a sale. Other exceptions fall through to
                // the outer handlers.
                while (true)
                {
                    try
                    {
                        using (expiredReason != null
                            ? LotService.AllowExpired(expiredReason, CurrentSession.CurrentUser)
                            : null)
                        {
                            // The received amount passed is MontantRecu for cash and MontantPaye
                            // otherwise; the totals and change already shown on screen are passed
                            // with the lines.
                            sale = await SaleService.ExecuteSaleTransactionAsync(
                                inputLines,
                                payments,
                                SelectedCustomer,
                                saleDate,
                                TotalTTC,
                                SousTotalHT,
                                TotalTVA,
                                TotalRemise,
                                MontantPaye,
                                SelectedPaymentMode == "Espèces" ? MontantRecu : MontantPaye,
                                MonnaieRendue,
                                CurrentSession.CurrentUser?.Id,
                                ActiveCashSession?.Id,
                                allowCreditLimitOverride);
                            break;
                        }
                    }
                    catch (ExpiredLotException exl)
                    {
                        // A lot exception flagged as a warning only needs a confirmation; a
                        // blocking one can be overridden only by an administrator who gives a
                        // non-blank reason, recorded with their name. A cancel or empty reason
                        // ends the checkout without a message, and a non-administrator gets the
                        // exception message as an error.
                        var seller = CurrentSession.CurrentUser;
                        if (exl.IsWarning)
                        {
                            if (ConfirmAsync == null || !await ConfirmAsync(exl.Message))
                                return;
                            expiredReason = "Vente confirmée par le vendeur malgré l'avertissement « lot périmé »";
                            continue;
                        }
                        if (seller?.IsAdmin != true || PromptReasonAsync == null)
                        {
                            StatusMessage = exl.Message;
                            IsStatusError = true;
                            return;
                        }
                        var reason = await PromptReasonAsync(exl.Message + "\n\n"
                            + "En tant qu'administrateur, vous pouvez passer outre : indiquez le motif (obligatoire, inscrit au journal d'audit).");
                        if (string.IsNullOrWhiteSpace(reason))
                            return;
                        expiredReason = $"Dérogation de l'administrateur {seller.Nom} : {reason.Trim()}";
                        continue;
                    }
                    catch (CreditLimitExceededException ex)
                    {
                        // Only an administrator, with a confirmation callback set, can take a sale
                        // past the customer's credit limit; once confirmed, the override is logged
                        // and the loop retries with allowCreditLimitOverride set.
                        if (CurrentSession.CurrentUser?.IsAdmin != true || ConfirmAsync == null)
                        {
                            StatusMessage = "Vente refusée : " + ex.Message;
                            IsStatusError = true;
                            return;
                        }

                        var confirmed = await ConfirmAsync("Avertissement : " + ex.Message + "\n\nEn tant qu'administrateur, souhaitez-vous autoriser cette vente à crédit ?");
                        if (!confirmed)
                        {
                            return;
                        }

                        // Journal des dérogations : tout dépassement de plafond autorisé par un
                        // administrateur doit être traçable, au même titre que les ventes
                        // sous-prix et les remises hors limite vendeur ci-dessus.
                        Services.LoggerService.Log("Audit",
                            $"Dépassement de plafond de crédit autorisé par l'administrateur {CurrentSellerName} pour le client {SelectedCustomer?.Nom} (Nouveau solde : {ex.NouveauSolde:N0} FCFA)");

                        allowCreditLimitOverride = true;
                    }
                }

                // From here the sale is committed. The form is reset before listeners and printing
                // run, so an exception in either leaves the cart already empty; a listener
                // exception is only logged and the remaining steps continue.
                Services.LoggerService.Log("Audit", $"Vente validée {sale.Numero} ({AppConfig.FormatAmount(sale.Total)}) par {CurrentSellerName}");

                LastCompletedSale = sale;
                IsSaleCompleted = true;
                ResetForm();

                try
                {
                    SaleCompleted?.Invoke(sale);
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "NewSaleViewModel.SaleCompleted");
                }

                // Print receipt automatically after valid checkout
                await PrintDocumentWithFeedbackAsync(DocumentModel.FromSale(sale, "Ticket de caisse", false));

                // Impression du ticket de préparation hors thread UI : ne bloque jamais l'encaissement.
                if (AppConfig.PrintPreparationTicket)
                {
                    // The task is not awaited and its errors are only logged, so checkout carries
                    // on while the preparation ticket is handled.
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            SaleService.PrintPreparationTicketDirectOrOpen(sale);
                        }
                        catch (Exception ex)
                        {
                            LoggerService.LogException(ex, "PrintPreparationTicket");
                        }
                    });
                }

                if (ShowSaleSuccessDialogAsync != null)
                {
                    await ShowSaleSuccessDialogAsync(sale);
                }
                // The catalogue is read again after the success dialog, so product data shown next
                // comes from after the sale.
                LoadCategoriesAndProducts();
            }
            catch (InvalidOperationException ioe)
            {
                // An InvalidOperationException message is shown as is; any other error is logged
                // and shown after a prefix.
                StatusMessage = ioe.Message;
                IsStatusError = true;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "NewSaleViewModel.EncaisserAsync");
                StatusMessage = "Erreur lors de la validation de la vente : " + ex.Message;
                IsStatusError = true;
            }
        }

        /// <summary>
        /// Saves the cart as a stored sale with status "Brouillon" and clears the form. The sale
        /// row is saved first so its generated Id can be put on the lines, which are saved in a
        /// second call. The draft records nothing paid and the current time, not SaleDate.
        /// </summary>
        [RelayCommand]
        public void MettreEnAttente()
        {
            StatusMessage = string.Empty;
            IsStatusError = false;

            if (CartLines.Count == 0)
            {
                StatusMessage = "Impossible de mettre en attente : le panier est vide.";
                IsStatusError = true;
                return;
            }

            try
            {
                using var db = new AppDbContext();
                var draftSale = new Sale
                {
                    DateVente = DateTime.Now,
                    CustomerId = SelectedCustomer?.Id,
                    NomClient = SelectedCustomer?.Nom ?? "Client comptant",
                    Total = TotalTTC,
                    TotalHT = SousTotalHT,
                    TotalTVA = TotalTVA,
                    Remise = TotalRemise,
                    MontantPaye = 0,
                    Statut = "Brouillon",
                    ModePaiement = SelectedPaymentMode,
                    VendeurId = CurrentSession.CurrentUser?.Id,
                    CashSessionId = ActiveCashSession?.Id
                };
                db.Sales.Add(draftSale);
                db.SaveChanges();

                foreach (var line in CartLines)
                {
                    // A serial-tracked line is stored as one row per unit with quantity 1, its
                    // serial, no discount and an equal share of the line totals rounded to 2
                    // decimals: 30000 over 3 units gives 10000 each. ResumeDraftAsync groups these
                    // rows back into one cart line.
                    if (line.TracksSerialNumbers)
                    {
                        foreach (var sn in line.SerialNumbers)
                        {
                            db.SaleLines.Add(new SaleLine
                            {
                                SaleId = draftSale.Id,
                                ProductId = line.ProductId,
                                VariantId = line.VariantId,
                                SerialNumberId = sn.Id,
                                Quantite = 1,
                                PrixUnitaire = line.PrixUnitaire,
                                CoutAchatUnitaire = line.CoutAchatUnitaire,
                                Remise = 0,
                                TauxTva = line.TauxTva,
                                TotalHT = Math.Round(line.NetFinalHT / line.Quantite, 2),
                                TotalTVA = Math.Round(line.NetFinalTVA / line.Quantite, 2),
                                TotalTTC = Math.Round(line.NetFinalTTC / line.Quantite, 2),
                                ProductName = line.ProductName,
                                ProductReference = line.Reference,
                                Options = DraftOptions(line)
                            });
                        }
                    }
                    else
                    {
                        // Other lines are stored whole, with quantity, line discount and final net
                        // totals.
                        db.SaleLines.Add(new SaleLine
                        {
                            SaleId = draftSale.Id,
                            ProductId = line.ProductId,
                            VariantId = line.VariantId,
                            Quantite = line.Quantite,
                            PrixUnitaire = line.PrixUnitaire,
                            CoutAchatUnitaire = line.CoutAchatUnitaire,
                            Remise = line.LineRemiseTTC,
                            TauxTva = line.TauxTva,
                            TotalHT = line.NetFinalHT,
                            TotalTVA = line.NetFinalTVA,
                            TotalTTC = line.NetFinalTTC,
                            ProductName = line.ProductName,
                            ProductReference = line.Reference,
                            Options = DraftOptions(line)
                        });
                    }
                }

                db.SaveChanges();

                ResetForm();
                UpdatePendingDraftsCount();
                SalesDataChanged?.Invoke();
                StatusMessage = "Vente mise en attente comme brouillon avec succès.";
                IsStatusError = false;
            }
            catch (Exception ex)
            {
                // On failure the message is shown without logging, and the cart is kept because
                // ResetForm runs only on success.
                StatusMessage = "Erreur lors de la mise en attente : " + ex.Message;
                IsStatusError = true;
            }
        }

        /// <summary>
        /// Opens the draft list and resumes the chosen draft; a missing dialog or a cancel does
        /// nothing.
        /// </summary>
        [RelayCommand]
        public async Task OpenPendingDraftsAsync()
        {
            if (ShowPendingSalesDialogAsync != null)
            {
                var draft = await ShowPendingSalesDialogAsync();
                if (draft != null)
                {
                    await ResumeDraftAsync(draft);
                }
            }
        }

        /// <summary>Options d'une ligne du panier → lignes d'options de la vente (champs libres).</summary>
        private static System.Collections.Generic.List<SaleLineOption> DraftOptions(SaleCartLineItem line)
        {
            // SortOrder records each option's position so ResumeOptions can restore the order.
            return line.Options.Select((o, i) => new SaleLineOption
            {
                OptionChoiceId = o.ChoiceId,
                GroupName = o.GroupName,
                ChoiceName = o.ChoiceName,
                Supplement = o.Supplement,
                SortOrder = i
            }).ToList();
        }

        /// <summary>Options d'une ligne de vente → sélection pour le panier (rétro-compatible :
        /// une ligne sans options donne une sélection vide).</summary>
        private static System.Collections.Generic.List<SaleOptionInput> ResumeOptions(SaleLine line)
        {
            // Only options that still point to a choice are kept, in stored order; the choice id
            // is read after that filter.
            return line.Options
                .OrderBy(o => o.SortOrder)
                .Where(o => o.OptionChoiceId.HasValue)
                .Select(o => new SaleOptionInput
                {
                    ChoiceId = o.OptionChoiceId!.Value,
                    GroupName = o.GroupName,
                    ChoiceName = o.ChoiceName,
                    Supplement = o.Supplement
                })
                .ToList();
        }

        /// <summary>
        /// Moves a stored draft back into the cart and deletes it. Lines are reloaded with products
        /// and serial numbers, the form is reset, and the draft's customer is selected again from
        /// the loaded list. Each group of lines is checked against current data; anything no longer
        /// sellable is dropped or reduced, with the warnings shown together at the end.
        /// </summary>
        private async Task ResumeDraftAsync(Sale draft)
        {
            using var db = new AppDbContext();
            var fullDraft = db.Sales
                .Include(s => s.Lines).ThenInclude(l => l.Product)
                .Include(s => s.Lines).ThenInclude(l => l.SerialNumber)
                .FirstOrDefault(s => s.Id == draft.Id);
            if (fullDraft == null) return;

            ResetForm();

            // A customer missing from the active list leaves the selection null; a draft without a
            // customer keeps the current selection, which ResetForm does not change.
            if (fullDraft.CustomerId.HasValue)
            {
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == fullDraft.CustomerId.Value);
            }

            var warnings = new System.Collections.Generic.List<string>();

            foreach (var saleLine in fullDraft.Lines)
            {
                // Options are loaded for every line before grouping, because the grouping key
                // reads them.
                db.Entry(saleLine).Collection(l => l.Options).Load();
            }

            // Groupe = même produit + même variante + mêmes options.
            foreach (var lines in fullDraft.Lines.GroupBy(l => new
            {
                Product = l.ProductId,
                Variant = l.VariantId,
                Options = string.Join(",", l.Options.Select(o => o.OptionChoiceId ?? 0).OrderBy(i => i))
            }))
            {
                // The key joins the sorted choice ids, a missing id counting as 0, so options 7
                // and 3 give "3,7" whatever their stored order, and the per-unit rows of a serial
                // line regroup into one cart line. The product is read fresh, and a missing or
                // archived one is dropped.
                var product = db.Products.Find(lines.Key.Product);
                if (product == null || product.IsArchived)
                {
                    warnings.Add("L'article " + lines.First().ProductName + " n'est plus disponible.");
                    continue;
                }

                // Variante : sans variante encore disponible, on ne peut PAS réserver de stock.
                ProductVariant variant = null;
                // For a product with variants the stored variant must still exist, not be archived
                // and not be a default variant without a label; otherwise the group is dropped and
                // the user has to pick again.
                if (product.HasVariants)
                {
                    variant = lines.Key.Variant.HasValue
                        ? db.ProductVariants.Find(lines.Key.Variant.Value)
                        : null;
                    if (variant == null || variant.IsArchived
                        || (variant.IsDefault && string.IsNullOrEmpty(variant.Libelle)))
                    {
                        warnings.Add("La variante de " + lines.First().ProductName
                            + " n'est plus disponible : choisissez-la à nouveau.");
                        continue;
                    }
                }

                // Each serial is read again and kept only while it is "En stock"; the line
                // quantity becomes the number kept, and a group with none left adds nothing.
                if (product.TracksSerialNumbers)
                {
                    var snItems = lines.Where(l => l.SerialNumberId.HasValue).Select(l => l.SerialNumber).ToList();
                    var validSns = new List<SerialNumber>();
                    foreach (var sn in snItems)
                    {
                        var freshSn = db.SerialNumbers.Find(sn.Id);
                        if (freshSn != null && freshSn.Statut == "En stock")
                        {
                            validSns.Add(freshSn);
                        }
                        else
                        {
                            warnings.Add($"Le numéro de série {sn.Numero} de {product.Name} n'est plus en stock.");
                        }
                    }

                    if (validSns.Count > 0)
                    {
                        var cartLine = SaleCartLineItem.Create(product, variant, true, validSns.Count,
                            ResumeOptions(lines.First()), _productsWithOptions.Contains(product.Id));
                        cartLine.SerialNumbers = validSns;
                        cartLine.LineChanged += RecalculateTotals;
                        CartLines.Add(cartLine);
                    }
                }
                else
                {
                    // The group's quantities are summed and, for a stocked product, capped at the
                    // current stock of the variant or product: 5 requested with 3 available gives
                    // 3 and a warning, and 0 available drops the line.
                    var requestedQty = lines.Sum(l => l.Quantite);
                    // Stock disponible : celui de la variante pour un article à déclinaisons.
                    var available = variant?.Quantity ?? product.Quantity;
                    var validQty = product.IsStocked ? Math.Min(requestedQty, available) : requestedQty;
                    var name = VariantService.LineName(product, variant);
                    if (validQty < requestedQty)
                    {
                        warnings.Add($"Stock ajusté pour {name} : {Qty.Format(validQty)} disponible(s) au lieu de {Qty.Format(requestedQty)}.");
                    }
                    if (validQty > 0)
                    {
                        var cartLine = SaleCartLineItem.Create(product, variant, false, validQty,
                            ResumeOptions(lines.First()), _productsWithOptions.Contains(product.Id));
                        cartLine.LineChanged += RecalculateTotals;
                        CartLines.Add(cartLine);
                    }
                }
            }

            // Refined draft-free resume: remove draft entirely since it is loaded into cart
            db.Sales.Remove(fullDraft);
            // The whole draft is deleted once the cart is rebuilt, including lines that were
            // dropped or reduced.
            db.SaveChanges();

            UpdatePendingDraftsCount();
            RecalculateTotals();
            // Warnings are shown as one bulleted message, only when there are any and a message
            // callback is set.
            if (warnings.Count > 0 && ShowMessageAsync != null)
            {
                await ShowMessageAsync("Avertissement lors de la reprise du panier :\n\n• " + string.Join("\n• ", warnings));
            }
        }
        /// <summary>
        /// Returns the form to defaults: handlers are detached before the lines are cleared, the
        /// discount, amounts, reference, payment mode, date and status are reset, and the totals
        /// recomputed. The selected customer is kept.
        /// </summary>
        [RelayCommand]
        public void ResetForm()
        {
            foreach (var line in CartLines)
            {
                line.LineChanged -= RecalculateTotals;
            }
            CartLines.Clear();
            GlobalDiscountValue = 0;
            GlobalDiscountType = "%";
            MontantRecu = 0;
            MonnaieRendue = 0;
            MontantPaye = 0;
            ResteAPayer = 0;
            TransactionReference = string.Empty;
            SelectedPaymentMode = "Espèces";
            SaleDate = DateTimeOffset.Now;
            StatusMessage = string.Empty;
            IsStatusError = false;
            RecalculateTotals();
        }
        /// <summary>
        /// With lines in the cart, refreshes the totals and prints them as a provisional receipt;
        /// with an empty cart, reprints the last committed sale. Refused while a checkout or print
        /// is running.
        /// </summary>
        [RelayCommand]
        public async Task PrintReceiptAsync()
        {
            if (_isCheckingOut || _isPrinting) return;

            if (CartLines.Count > 0)
            {
                RecalculateTotals();
                await PrintDocumentWithFeedbackAsync(PosReceiptService.FromCart(CartLines, SelectedCustomer, CurrentSellerName));
            }
            else if (LastCompletedSale != null)
            {
                await PrintDocumentWithFeedbackAsync(DocumentModel.FromSale(LastCompletedSale, "Ticket de caisse", true));
            }
        }

        /// <summary>
        /// Holds the print flag for the call and reports any failure detail returned by
        /// TryPrintAsync as an error and in a message box. The wording depends on IsDraft: a
        /// provisional receipt says the cart was not validated, a sale receipt warns that the sale
        /// is already saved and must not be recorded again.
        /// </summary>
        private async Task PrintDocumentWithFeedbackAsync(DocumentModel document)
        {
            _isPrinting = true;
            OnPropertyChanged(nameof(CanEncaisser));
            OnPropertyChanged(nameof(CanPrintReceipt));
            try
            {
                var detail = await PosReceiptService.TryPrintAsync(document, PrintDocumentAsync);
                if (detail != null)
                {
                    var message = (document.IsDraft
                        ? "Panier non validé. "
                        : "Vente enregistrée. Ne l'enregistrez pas à nouveau. ") + "Impression non aboutie : " + detail;
                    StatusMessage = message;
                    IsStatusError = true;
                    if (ShowMessageAsync != null)
                    {
                        await ShowMessageAsync(message);
                    }
                }
            }
            finally
            {
                _isPrinting = false;
                OnPropertyChanged(nameof(CanEncaisser));
                OnPropertyChanged(nameof(CanPrintReceipt));
            }
        }
        /// <summary>
        /// Needs a committed sale and an invoice callback; otherwise nothing happens.
        /// </summary>
        [RelayCommand]
        public async Task PrintInvoiceAsync()
        {
            if (LastCompletedSale != null && PrintInvoiceCallbackAsync != null)
            {
                await PrintInvoiceCallbackAsync(LastCompletedSale);
            }
        }
        /// <summary>
        /// Public entry to reload the catalogue and categories.
        /// </summary>
        public void ReloadProducts()
        {
            LoadCategoriesAndProducts();
        }
        /// <summary>
        /// Asks the host to close, passing false.
        /// </summary>
        [RelayCommand]
        public void CloseForm()
        {
            RequestClose?.Invoke(false);
        }

        /// <summary>
        /// Affiche le sélecteur de variantes ; retourne la variante choisie, ou null si l'utilisateur a annulé.
        /// </summary>
        public Func<Product, Task<ProductVariant>> ShowVariantPickerAsync { get; set; }

        /// <summary>
        /// Dialogue des groupes d'options : reçoit l'article, sa variante éventuelle et la
        /// sélection préchargée. Retourne les choix validés — null si l'utilisateur a annulé.
        /// </summary>
        public Func<Product, ProductVariant, IEnumerable<int>, Task<List<SaleOptionInput>>> ShowOptionsPickerAsync { get; set; }

        /// <summary>
        /// Common path for adding a product with its variant. A stocked variant with no quantity
        /// left is refused. For a product with option groups the options dialog runs, preselected
        /// when choices are given, and a cancel adds nothing; with no options callback the product
        /// is added without options. The line is then added as serial-tracked or not.
        /// </summary>
        public async Task AddProductVariantAsync(Product product, ProductVariant variant, IEnumerable<int> preselectedOptions = null)
        {
            if (product.HasVariants && variant != null && product.IsStocked && variant.Quantity <= 0)
            {
                StatusMessage = $"La variante {variant.Libelle} de {product.Name} est en rupture de stock.";
                IsStatusError = true;
                return;
            }

            // Options : pré-sélection éventuelle, à confirmer.
            var options = new List<SaleOptionInput>();
            bool hasGroups = _productsWithOptions.Contains(product.Id);
            if (hasGroups && ShowOptionsPickerAsync != null)
            {
                var chosen = await ShowOptionsPickerAsync(product, variant, preselectedOptions);
                if (chosen == null) return; // annulé
                options = chosen;
            }

            if (product.TracksSerialNumbers)
            {
                await AddSerializedProductAsync(product, variant, options, hasGroups);
            }
            else
            {
                AddNonSerializedProduct(product, variant, options, hasGroups);
            }
        }

        /// <summary>Ajoute au panier un article déjà configuré (sélection d'options issue d'une
        /// ligne précédente) en repassant un dialogue d'options PRÉ-SÉLECTIONNÉ — validation
        /// immédiate sur la grille courante, donc un changement de tarif en cours de saisie
        /// (client/profil) est reflété au prix.</summary>
        [RelayCommand]
        private async Task DuplicateWithOptionsAsync(SaleCartLineItem line)
        {
            // The variant is reloaded untracked by Id and the line's choice ids become the
            // preselection; the result is added like any other product, merging with a line of the
            // same key.
            if (line?.Product == null) return;
            ProductVariant variant = null;
            if (line.VariantId.HasValue)
            {
                var vid = line.VariantId.Value;
                using var db = new AppDbContext();
                variant = db.ProductVariants.AsNoTracking().FirstOrDefault(v => v.Id == vid);
            }
            await AddProductVariantAsync(line.Product, variant, line.Options.Select(o => o.ChoiceId));
        }

        /// <summary>
        /// Adds one unit of a non-serial product. A line with the same product, variant and option
        /// key gains one unit; for a stocked product it stops at the line's AvailableStock, so with
        /// 3 available and 3 in the cart a message is shown and the quantity stays. Otherwise a new
        /// line of quantity 1 is created and priced for the customer's tier.
        /// </summary>
        private void AddNonSerializedProduct(Product product, ProductVariant variant = null,
            List<SaleOptionInput> options = null, bool hasGroups = false)
        {
            // Article simple : clé neutre. Article à variantes : la ligne est propre à la
            // variante (et à sa sélection d'options) — deux choix du même produit ne fusionnent pas.
            int? variantId = product.HasVariants ? variant?.Id : null;
            string optionsKey = SaleCartLineItem.KeyOf(options ?? new List<SaleOptionInput>());

            var existingLine = CartLines.FirstOrDefault(l => l.IsFor(product.Id, variantId, optionsKey) && !l.TracksSerialNumbers);
            if (existingLine != null)
            {
                if (!product.IsStocked || existingLine.Quantite + 1 <= existingLine.AvailableStock)
                {
                    existingLine.Quantite++;
                }
                else
                {
                    StatusMessage = $"Stock maximum atteint pour {existingLine.ProductName} ({Qty.Format(existingLine.AvailableStock)} disponible(s)).";
                    IsStatusError = true;
                }
            }
            else
            {
                var line = SaleCartLineItem.Create(product, variant, false, 1m, options, hasGroups);
                ApplyCustomerTier(line, product, variant);
                line.LineChanged += RecalculateTotals;
                CartLines.Add(line);
            }
            RecalculateTotals();
        }

        /// <summary>
        /// Lets the user pick serial numbers for the product, variant and option key. Serials
        /// already on the matching line are passed as excluded ids; the returned list is assigned
        /// to that line with its quantity set to the count, or starts a new tier-priced line. A
        /// missing dialog callback, a cancel or an empty pick leaves the cart unchanged.
        /// </summary>
        private async Task AddSerializedProductAsync(Product product, ProductVariant variant = null,
            List<SaleOptionInput> options = null, bool hasGroups = false)
        {
            // Numéros déjà retenus pour CETTE variante dans le panier (exclus du choix).
            int? variantId = product.HasVariants ? variant?.Id : null;
            string optionsKey = SaleCartLineItem.KeyOf(options ?? new List<SaleOptionInput>());
            var existingLine = CartLines.FirstOrDefault(l => l.IsFor(product.Id, variantId, optionsKey) && l.TracksSerialNumbers);
            var excluded = existingLine?.SerialNumbers.Select(s => s.Id).ToList() ?? new List<int>();

            if (ShowSelectSerialNumbersDialogAsync == null) return;

            var selectedSns = await ShowSelectSerialNumbersDialogAsync(product, variantId, excluded);
            if (selectedSns != null && selectedSns.Count > 0)
            {
                if (existingLine != null)
                {
                    existingLine.SerialNumbers = selectedSns;
                    existingLine.Quantite = selectedSns.Count;
                    existingLine.NotifyCalculations();
                }
                else
                {
                    var line = SaleCartLineItem.Create(product, variant, true, selectedSns.Count, options, hasGroups);
                    ApplyCustomerTier(line, product, variant);
                    line.SerialNumbers = selectedSns;
                    line.LineChanged += RecalculateTotals;
                    CartLines.Add(line);
                }
                RecalculateTotals();
            }
        }
    }
}
