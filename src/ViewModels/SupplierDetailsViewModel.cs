/*
 * Loads and edits the detail sheet of one supplier, chosen by the id passed to the constructor.
 * The sheet covers the supplier record and its contacts, a paged and filtered list of its purchase
 * orders, the products it supplied, its debts and payments, and its returns and refunds. The
 * constructor starts three independent loads, each opening its own AppDbContext. Every later
 * reload queries the database again instead of patching the collections. Dialogs, confirmation,
 * exports and reporting are reached only through delegate properties the window assigns, and the
 * edit-type dialogs trigger a reload only when their delegate returns true. Permissions come from
 * the signed-in user through CurrentSession and SupplierAuthorization.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>Fiche détaillée d'un fournisseur : contacts, commandes, produits, dettes, règlements et retours.</summary>
    public partial class SupplierDetailsViewModel : ViewModelBase
    {
        /// <summary>
        /// Key for every query in this view model; it is fixed at construction, so an instance only
        /// ever shows one supplier.
        /// </summary>
        private readonly int _supplierId;
        /// <summary>
        /// Null until LoadAsync finishes. This plain setter raises no notification, so LoadAsync
        /// raises it itself together with the two derived text lines.
        /// </summary>
        public Supplier? Supplier { get; private set; }

        /// <summary>Ligne localisation combinant le pays et la ville du fournisseur.</summary>
        public string SupplierLocation => Supplier != null ? $"{Supplier.Pays} · {Supplier.Ville}" : "";
        /// <summary>Ligne des identifiants légaux (NCC et RCCM) du fournisseur.</summary>
        public string SupplierLegalIds => Supplier != null ? $"{Supplier.NCC} · {Supplier.RCCM}" : "";

        /// <summary>Callback d'édition de la fiche fournisseur, branché par la fenêtre.</summary>
        public Func<Supplier, Task<bool>>? EditSupplierCallbackAsync { get; set; }
        /// <summary>Callback de nouvelle commande, branché par la fenêtre.</summary>
        public Func<Supplier, Task<bool>>? NewOrderCallbackAsync { get; set; }
        /// <summary>Callback d'ouverture de la vue détaillée d'une commande.</summary>
        public Func<PurchaseOrder, Task>? ShowOrderDetailsAsync { get; set; }
        /// <summary>Callback d'export PDF de la fiche, branché par la fenêtre.</summary>
        public Func<Supplier, Task>? ExportPdfCallbackAsync { get; set; }

        /// <summary>Callback d'export du relevé détaillé, branché par la fenêtre.</summary>
        public Func<Supplier, Task>? ExportStatementCallbackAsync { get; set; }

        /// <summary>
        /// Generates ExportStatementCommand; nothing happens before the supplier is loaded or while
        /// the window has not set the export callback.
        /// </summary>
        [RelayCommand]
        private async Task ExportStatementAsync()
        {
            if (Supplier != null && ExportStatementCallbackAsync != null)
            {
                await ExportStatementCallbackAsync(Supplier);
            }
        }

        /// <summary>Callback de confirmation (oui/non), branché par la fenêtre.</summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        /// <summary>Autorisation des soldes fournisseurs de l'utilisateur connecté.</summary>
        public bool CanViewBalances => CurrentSession.CurrentUser?.CanAccessSupplierDebts ?? false;
        /// <summary>Autorisation du règlement fournisseur de l'utilisateur connecté.</summary>
        public bool CanPaySuppliers => CurrentSession.CurrentUser?.CanPaySuppliers ?? false;
        /// <summary>Callback d'ouverture du règlement fournisseur, branché par la fenêtre.</summary>
        public Func<int?, string?, Task<bool>>? PaySupplierCallbackAsync { get; set; }

        /// <summary>
        /// Editing buffer for the contact form, filled from SelectedContact and read back by
        /// SaveContactAsync; typing here changes nothing in the database until the save.
        /// </summary>
        [ObservableProperty] private string _contactName = string.Empty;
        [ObservableProperty] private string _contactFunction = string.Empty;
        [ObservableProperty] private string _contactPhone = string.Empty;
        [ObservableProperty] private string _contactEmail = string.Empty;
        /// <summary>
        /// Single message line shared by contact validation, the save confirmation and both load
        /// failures; each writer overwrites the previous text.
        /// </summary>
        [ObservableProperty] private string _feedback = string.Empty;
        /// <summary>
        /// One-based page of the order list; LoadOrdersAsync reads it, pulls it back to the page
        /// count and derives CanGoPrevious and CanGoNext from it.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private string _orderRange = string.Empty;
        /// <summary>
        /// These balance texts keep their defaults when the user lacks the balance permission,
        /// because LoadDebtsAsync returns before touching them.
        /// </summary>
        [ObservableProperty] private string _soldeDuDisplay = "0 FCFA";
        [ObservableProperty] private string _dontEchuDisplay = "0 FCFA";
        [ObservableProperty] private string _prochaineEcheanceDisplay = "—";
        [ObservableProperty] private string _creditNonImputeDisplay = "0 FCFA";
        /// <summary>
        /// Stays true when the user cannot view returns, since LoadReturnsAsync then returns before
        /// updating it.
        /// </summary>
        [ObservableProperty] private bool _hasNoReturns = true;

        /// <summary>Callback d'ouverture de la fenêtre de reporting dédiée.</summary>
        public Action<int>? OpenReportAction { get; set; }
        /// <summary>Autorisations de reporting de l'utilisateur connecté.</summary>
        public bool CanViewReports => Mon_Gestionnaire_Pro.Services.Reports.ReportCatalog.Get("A1").IsAllowed(CurrentSession.CurrentUser);

        /// <summary>Affiche la section retours fournisseurs.</summary>
        public bool CanViewReturns => CurrentSession.CurrentUser?.CanAccessSupplierReturns ?? false;
        /// <summary>Affiche les montants des retours et avoirs.</summary>
        public bool CanViewCredits => CurrentSession.CurrentUser?.CanViewSupplierCredits ?? false;
        /// <summary>Autorise l'enregistrement des avoirs fournisseurs.</summary>
        public bool CanRecordCreditNotes => CurrentSession.CurrentUser?.CanRecordSupplierCreditNotes ?? false;
        /// <summary>Ouvre le détail d'un retour fournisseur.</summary>
        public Func<SupplierReturn, Task<bool>>? ShowReturnDetailCallbackAsync { get; set; }
        /// <summary>Ouvre l'encaissement d'un avoir fournisseur.</summary>
        public Func<int?, Task<bool>>? ShowRefundCallbackAsync { get; set; }

        /// <summary>Ouvre la centrale de reporting dédiée de ce fournisseur.</summary>
        [RelayCommand]
        private void OpenReports() => OpenReportAction?.Invoke(_supplierId);

        /// <summary>
        /// Filled by LoadAsync: contacts with the principal first then by name, products sorted by
        /// name.
        /// </summary>
        public ObservableCollection<SupplierContact> Contacts { get; } = new();
        /// <summary>
        /// Holds only the current page, at most ten orders, not the whole order history.
        /// </summary>
        public ObservableCollection<PurchaseOrder> Orders { get; } = new();
        public ObservableCollection<SupplierProductItem> Products { get; } = new();

        [ObservableProperty]
        private SupplierContact? _selectedContact;

        /// <summary>
        /// Index into OrderStatuses: 0 applies no status filter, any other value filters on the
        /// label at that index.
        /// </summary>
        [ObservableProperty]
        private int _statusFilter;

        /// <summary>
        /// Index into PeriodOptions: 0 keeps every date, 1 keeps the last 30 days, 2 keeps orders
        /// since 1 January of the current year.
        /// </summary>
        [ObservableProperty]
        private int _periodFilter;

        /// <summary>
        /// Number of all this supplier's orders, counted before the status and period filters.
        /// </summary>
        [ObservableProperty]
        private int _allOrderCount;

        [ObservableProperty]
        private bool _canGoPrevious;

        [ObservableProperty]
        private bool _canGoNext;

        /// <summary>
        /// Read once in the constructor, unlike the permission properties above, which query the
        /// session on every read.
        /// </summary>
        [ObservableProperty]
        private bool _canEdit;

        [ObservableProperty]
        private bool _isDirty;

        /// <summary>
        /// Set from the gross amount due, not from the net balance shown in SoldeDuDisplay.
        /// </summary>
        [ObservableProperty]
        private bool _hasSoldeDu;

        [ObservableProperty]
        private bool _hasCredit;

        /// <summary>
        /// The labels after index 0 are compared verbatim with PurchaseOrder.Statut, so they must
        /// match the stored status texts exactly.
        /// </summary>
        public string[] OrderStatuses { get; } =
        {
            "Tous les statuts",
            "En cours",
            "Partielle",
            "Reçue",
            "Annulée"
        };

        public string[] PeriodOptions { get; } =
        {
            "Toute la période",
            "30 derniers jours",
            "Cette année"
        };

        /// <summary>
        /// Debts and payments are filled by LoadDebtsAsync; returns and refunds are filled by
        /// LoadReturnsAsync.
        /// </summary>
        public ObservableCollection<SupplierDebtRow> Debts { get; } = new();
        public ObservableCollection<SupplierPayment> SupplierPayments { get; } = new();
        public ObservableCollection<SupplierReturn> SupplierReturns { get; } = new();
        public ObservableCollection<SupplierRefundReceived> SupplierRefunds { get; } = new();

        /// <summary>
        /// Copies the chosen contact into the form, or blanks the form when the selection is
        /// cleared; the generated setter calls this only when the value really changes.
        /// </summary>
        partial void OnSelectedContactChanged(SupplierContact? value)
        {
            ContactName = value?.Nom ?? string.Empty;
            ContactFunction = value?.Fonction ?? string.Empty;
            ContactPhone = value?.Telephone ?? string.Empty;
            ContactEmail = value?.Email ?? string.Empty;
        }

        /// <summary>
        /// Going back to page 1 keeps a narrower filter from leaving the view past its last page;
        /// the reload is started without being awaited.
        /// </summary>
        partial void OnStatusFilterChanged(int value)
        {
            CurrentPage = 1;
            _ = LoadOrdersAsync();
        }

        partial void OnPeriodFilterChanged(int value)
        {
            CurrentPage = 1;
            _ = LoadOrdersAsync();
        }

        /// <summary>
        /// The three loads are not awaited and run side by side on separate contexts, so their
        /// results can arrive in any order. The debts and returns loads return at once when the
        /// user lacks the matching permission.
        /// </summary>
        public SupplierDetailsViewModel(int supplierId)
        {
            _supplierId = supplierId;
            CanEdit = SupplierAuthorization.CanEdit;
            _ = LoadAsync();
            _ = LoadDebtsAsync();
            _ = LoadReturnsAsync();
        }

        /// <summary>
        /// Fills the balance summary, the debt rows and the payment history from one context. Any
        /// exception is logged and shown in Feedback, and sections already replaced stay as they
        /// are.
        /// </summary>
        private async Task LoadDebtsAsync()
        {
            if (!CanViewBalances) return;
            try
            {
                await using var db = new AppDbContext();
                var solde = await SupplierDebtService.GetSupplierBalanceAsync(db, _supplierId);
                // On montre le SOLDE NET (dû − crédits).
                // Solde net < 0 = position créditrice effective, pas un avoir isolé.
                SoldeDuDisplay = solde.SoldeNet < 0
                    ? "Crédit fournisseur : " + AppConfig.FormatAmount(-solde.SoldeNet)
                    : AppConfig.FormatAmount(solde.SoldeNet);
                // Credits are shown on their own line as well, and HasCredit lets the view show
                // that line only when credits exist.
                CreditNonImputeDisplay = AppConfig.FormatAmount(solde.CreditTotal);
                HasCredit = solde.CreditTotal > 0;
                DontEchuDisplay = AppConfig.FormatAmount(solde.DontEchu);
                ProchaineEcheanceDisplay = solde.ProchaineEcheance.HasValue
                    ? AppConfig.FormatDate(solde.ProchaineEcheance.Value) : "—";
                HasSoldeDu = solde.SoldeDu > 0;

                // Unpaid debts come first, because descending on Reste > 0 puts true before false;
                // within each group the nearest due date comes first.
                var debts = await db.SupplierDebts.AsNoTracking()
                    .Where(d => d.SupplierId == _supplierId)
                    .OrderByDescending(d => d.Reste > 0).ThenBy(d => d.DateEcheance)
                    .ToListAsync();
                Debts.Clear();
                foreach (var d in debts) Debts.Add(d);

                // Newest payments first, and for the same date the higher Id first; the supplier
                // and allocations are loaded with each payment.
                var payments = await db.SupplierPayments.AsNoTracking()
                    .Include(p => p.Supplier)
                    .Include(p => p.Allocations)
                    .Where(p => p.SupplierId == _supplierId)
                    .OrderByDescending(p => p.Date).ThenByDescending(p => p.Id)
                    .ToListAsync();
                // Runs on the loaded list before it is published, so the rows are complete when
                // the view binds them.
                await SupplierDebtService.FillPiecesRegleesAsync(db, payments);
                SupplierPayments.Clear();
                foreach (var p in payments) SupplierPayments.Add(p);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SupplierDetailsViewModel.LoadDebtsAsync");
                Feedback = "Chargement des dettes impossible : " + ex.Message;
            }
        }

        /// <summary>
        /// Opens the payment dialog for the supplier as a whole, with no document given (null).
        /// When the dialog reports success, debts and then returns are reloaded.
        /// </summary>
        [RelayCommand]
        private async Task PaySupplierAsync()
        {
            if (CanPaySuppliers && PaySupplierCallbackAsync != null &&
                await PaySupplierCallbackAsync(_supplierId, null))
            {
                await LoadDebtsAsync();
                await LoadReturnsAsync();
            }
        }

        /// <summary>
        /// Loads the supplier's returns, newest first, with their lines and credit note. Refunds
        /// received are loaded only for users allowed to see credits. Failures are logged and shown
        /// in Feedback.
        /// </summary>
        private async Task LoadReturnsAsync()
        {
            if (!CanViewReturns) return;
            try
            {
                await using var db = new AppDbContext();
                var rows = await db.SupplierReturns.AsNoTracking()
                    .Include(r => r.Supplier).Include(r => r.Lines).Include(r => r.CreditNote)
                    .Where(r => r.SupplierId == _supplierId)
                    .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id)
                    .ToListAsync();
                SupplierReturns.Clear();
                foreach (var r in rows)
                {
                    // Each row carries the credit permission as read at load time.
                    r.ShowCreditAmounts = CanViewCredits;
                    SupplierReturns.Add(r);
                }
                HasNoReturns = rows.Count == 0;
// Refunds are cleared for everyone but reloaded only with the credit permission, so other users
// see an empty list.
SupplierRefunds.Clear();
                if (CanViewCredits)
                {
                    var refunds = await db.SupplierRefundsReceived.AsNoTracking().Where(x => x.SupplierId == _supplierId).OrderByDescending(x => x.Date).ThenByDescending(x => x.Id).ToListAsync();
                    foreach (var refundRow in refunds) SupplierRefunds.Add(refundRow);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SupplierDetailsViewModel.LoadReturnsAsync");
                Feedback = "Chargement des retours impossible : " + ex.Message;
            }
        }

        /// <summary>
        /// Public method, not a generated command. Returns and then debts are reloaded only when
        /// the detail dialog returns true.
        /// </summary>
        public async Task OpenReturnAsync(SupplierReturn supplierReturn)
        {
            if (ShowReturnDetailCallbackAsync != null &&
                await ShowReturnDetailCallbackAsync(supplierReturn))
            {
                await LoadReturnsAsync();
                await LoadDebtsAsync();
            }
        }

        /// <summary>
        /// Requires the credit-note permission; after a recorded refund, returns and then debts are
        /// reloaded.
        /// </summary>
        [RelayCommand]
        private async Task NewRefundAsync()
        {
            if (CanRecordCreditNotes && ShowRefundCallbackAsync != null &&
                await ShowRefundCallbackAsync(_supplierId))
            {
                await LoadReturnsAsync();
                await LoadDebtsAsync();
            }
        }

        /// <summary>
        /// The queries run synchronously on a thread-pool thread inside Task.Run, and the bound
        /// collections are changed only after the await. First throws when no supplier has this id,
        /// and that exception reaches the caller.
        /// </summary>
        public async Task LoadAsync()
        {
            var result = await Task.Run(() =>
            {
                using var db = new AppDbContext();
                var supplier = db.Suppliers.AsNoTracking().Include(s => s.Contacts).First(s => s.Id == _supplierId);
                var orders = db.PurchaseOrders
                    .AsNoTracking()
                    .Where(o => o.SupplierId == _supplierId)
                    .OrderByDescending(o => o.DateCommande)
                    .ToList();

                // Purchase lines are grouped per product: LastCost comes from the line of the most
                // recent order, LastPurchase is that order date, and Quantity adds every ordered
                // quantity. For example, 5 units at 1000 in an older order and 3 at 1200 in a
                // newer one give LastCost 1200 and Quantity 8. The dictionary is keyed on
                // ProductId, so lines of one product must share a name and reference, or
                // ToDictionary throws on the duplicate key.
                var linkedProducts = db.PurchaseLines
                    .AsNoTracking()
                    .Include(l => l.PurchaseOrder)
                    .Where(l => l.PurchaseOrder.SupplierId == _supplierId)
                    .ToList()
                    .GroupBy(l => new
                    {
                        l.ProductId,
                        l.ProductName,
                        l.Reference
                    })
                    .Select(g => new SupplierProductItem
                    {
                        ProductId = g.Key.ProductId,
                        Name = g.Key.ProductName,
                        Reference = g.Key.Reference,
                        LastCost = g.OrderByDescending(l => l.PurchaseOrder.DateCommande).First().CoutUnitaireHT,
                        LastPurchase = g.Max(l => (DateTime?)l.PurchaseOrder.DateCommande),
                        Quantity = g.Sum(l => l.QuantiteCommandee)
                    })
                    .ToDictionary(p => p.ProductId);

                // Adds products that were never ordered but are tied to this supplier by id or by
                // a matching supplier name, with only id, name and reference set. Products already
                // found through purchase lines keep their computed figures.
                foreach (var product in db.Products.AsNoTracking()
                    .Where(product => product.SupplierId == _supplierId ||
                                      product.SupplierName == supplier.Name)
                    .ToList())
                {
                    if (!linkedProducts.ContainsKey(product.Id))
                    {
                        linkedProducts[product.Id] = new SupplierProductItem
                        {
                            ProductId = product.Id,
                            Name = product.Name,
                            Reference = product.Reference
                        };
                    }
                }

                // The merged list is sorted by product name before it leaves the background task.
                return (supplier, orders, linkedProducts.Values.OrderBy(supplierProductItem => supplierProductItem.Name).ToList());
            });

            var supplier = result.supplier;
            Supplier = supplier;
            // Raised by hand because Supplier and the two derived lines have no notifying setters.
            OnPropertyChanged(nameof(Supplier));
            OnPropertyChanged(nameof(SupplierLocation));
            OnPropertyChanged(nameof(SupplierLegalIds));

            Contacts.Clear();
            // Descending on EstPrincipal puts the principal contact first; the others follow in
            // name order.
            foreach (var contact in supplier.Contacts.OrderByDescending(supplierContact => supplierContact.EstPrincipal).ThenBy(supplierContact => supplierContact.Nom))
                Contacts.Add(contact);

            Products.Clear();
            foreach (var product in result.Item3)
                Products.Add(product);

            // Orders use their own paged query, so the current filters and page apply to them.
            await LoadOrdersAsync();
        }

        /// <summary>
        /// Reads the filters and CurrentPage inside the background task. It counts orders before
        /// and after filtering, then fetches one page of ten, newest first.
        /// </summary>
        private async Task LoadOrdersAsync()
        {
            var pageData = await Task.Run(() =>
            {
                using var db = new AppDbContext();

                var query = db.PurchaseOrders
                    .AsNoTracking()
                    .Where(o => o.SupplierId == _supplierId);

                var allCount = query.Count();

                if (StatusFilter > 0)
                    query = query.Where(o => o.Statut == OrderStatuses[StatusFilter]);

                if (PeriodFilter == 1)
                    query = query.Where(o => o.DateCommande >= DateTime.Today.AddDays(-30));
                else if (PeriodFilter == 2)
                    query = query.Where(o => o.DateCommande >= new DateTime(DateTime.Today.Year, 1, 1));

                var filteredCount = query.Count();
                // Keeps the page at 1 or above, so Skip never receives a negative count.
                var currentPage = Math.Max(1, CurrentPage);
                var pageSize = 10;
                var pageOrders = query
                    .OrderByDescending(o => o.DateCommande)
                    .Skip((currentPage - 1) * pageSize)
                    .Take(pageSize)
                    .ToList();

                // Page count example: 23 filtered orders give ceil(2.3) = 3 pages; zero orders
                // still give 1 page, so navigation never targets page 0.
                return (allCount, filteredCount, pageOrders, Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize)));
            });

            // Pulls CurrentPage back to the last existing page when the filtered result has fewer
            // pages than before.
            if (CurrentPage > pageData.Item4)
                CurrentPage = pageData.Item4;

            var (allCount, filteredCount, pageOrders, _) = pageData;
            AllOrderCount = allCount;
            Orders.Clear();
            foreach (var order in pageOrders)
                Orders.Add(order);
            CanGoPrevious = CurrentPage > 1;
            CanGoNext = CurrentPage < pageData.Item4;

            // The 10 here is the page size again. For example, 23 orders on page 3 show "21 à 23
            // sur 23", and no orders show "0 à 0 sur 0".
            var start = filteredCount == 0 ? 0 : ((CurrentPage - 1) * 10) + 1;
            var end = Math.Min(CurrentPage * 10, filteredCount);
            OrderRange = $"Affichage de {start} à {end} sur {filteredCount} commandes";
        }

        [RelayCommand]
        public async Task PreviousOrdersAsync()
        {
            // The flag set by the last load keeps the page between 1 and the page count.
            if (!CanGoPrevious) return;

            CurrentPage--;
            await LoadOrdersAsync();
        }

        [RelayCommand]
        public async Task NextOrdersAsync()
        {
            if (!CanGoNext) return;

            CurrentPage++;
            await LoadOrdersAsync();
        }

        [RelayCommand]
        public async Task SaveContactAsync()
        {
            // Ignored without edit rights or before the supplier is loaded; RequireEdit then runs
            // the shared authorization check.
            if (!CanEdit || Supplier == null) return;
            SupplierAuthorization.RequireEdit();
            if (string.IsNullOrWhiteSpace(ContactName)) { Feedback = "Le nom du contact est obligatoire."; return; }
            await using var db = new AppDbContext();
            // With no selection a new contact is built. A selected contact that no longer exists
            // in the database is also saved as a new one.
            var contact = SelectedContact == null ? new SupplierContact { SupplierId = _supplierId } : await db.SupplierContacts.FindAsync(SelectedContact.Id) ?? new SupplierContact { SupplierId = _supplierId };
            contact.Nom = ContactName.Trim();
            contact.Fonction = ContactFunction.Trim();
            contact.Telephone = ContactPhone.Trim();
            contact.Email = ContactEmail.Trim();
            // Id 0 marks a contact not stored yet; it becomes principal only when the supplier has
            // no contact at all, so the first contact is principal automatically.
            if (contact.Id == 0) { contact.EstPrincipal = !await db.SupplierContacts.AnyAsync(c => c.SupplierId == _supplierId); db.SupplierContacts.Add(contact); }
            else db.SupplierContacts.Update(contact);
            await db.SaveChangesAsync();
            Feedback = "Contact enregistré.";
            // Clearing the selection also empties the form through OnSelectedContactChanged; the
            // whole sheet then reloads to show the saved contact.
            SelectedContact = null;
            await LoadAsync();
        }

        [RelayCommand]
        public void NewContact()
        {
            SelectedContact = null;
            // The fields are cleared here too, because the change handler does not run when the
            // selection was already null.
            ContactName = ContactFunction = ContactPhone = ContactEmail = string.Empty;
        }

        [RelayCommand]
        public async Task DeleteContactAsync()
        {
            if (!CanEdit || SelectedContact == null) return;
            SupplierAuthorization.RequireEdit();
            // Without a ConfirmAsync delegate the deletion goes ahead without asking.
            if (ConfirmAsync != null && !await ConfirmAsync($"Supprimer le contact « {SelectedContact.Nom} » ?"))
                return;
            await using var db = new AppDbContext();
            var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                var item = await db.SupplierContacts.FindAsync(SelectedContact.Id);
                // The successor is picked before removal: the remaining contact of this supplier
                // with the lowest Id. There is none when the deleted contact was not principal or
                // was the last one.
                var promoteId = item?.EstPrincipal == true
                    ? await db.SupplierContacts
                        .Where(c => c.SupplierId == _supplierId && c.Id != SelectedContact.Id)
                        .OrderBy(c => c.Id).Select(c => (int?)c.Id).FirstOrDefaultAsync()
                    : null;
                if (item != null) db.SupplierContacts.Remove(item);
                await db.SaveChangesAsync();
                // The promotion is saved in the same transaction, so the deletion and the new
                // principal are committed together.
                if (promoteId != null)
                {
                    var promoted = await db.SupplierContacts.FindAsync(promoteId.Value);
                    if (promoted != null)
                    {
                        promoted.EstPrincipal = true;
                        await db.SaveChangesAsync();
                    }
                }
                await transaction.CommitAsync();
                SelectedContact = null;
                await LoadAsync();
            }
            finally
            {
                // Disposing a transaction that was never committed rolls it back, so a failure in
                // either save undoes both the deletion and the promotion.
                await transaction.DisposeAsync();
            }
        }

        [RelayCommand]
        public async Task SetPrimaryAsync()
        {
            if (!CanEdit || SelectedContact == null) return;
            SupplierAuthorization.RequireEdit();
            await using var db = new AppDbContext();
            await using var transaction = await db.Database.BeginTransactionAsync();
            // All flags are cleared and saved before the new principal is set, so no save ever
            // stores two principal contacts for the supplier; the transaction commits both saves
            // together.
            var contacts = await db.SupplierContacts.Where(c => c.SupplierId == _supplierId).ToListAsync();
            foreach (var c in contacts) c.EstPrincipal = false;
            await db.SaveChangesAsync();
            var selected = contacts.FirstOrDefault(c => c.Id == SelectedContact.Id);
            // If the selected contact was deleted in the meantime, the supplier is left with no
            // principal contact.
            if (selected != null)
                selected.EstPrincipal = true;
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            await LoadAsync();
        }

        [RelayCommand]
        public async Task EditSupplierAsync()
        {
            // The whole sheet reloads only when the edit dialog returns true.
            if (EditSupplierCallbackAsync != null && Supplier != null &&
                await EditSupplierCallbackAsync(Supplier))
                await LoadAsync();
        }

        [RelayCommand]
        public async Task NewOrderAsync()
        {
            // A new order can be started only by a user with edit rights and only for a supplier
            // whose Statut is exactly "Actif".
            if (CanEdit && NewOrderCallbackAsync != null && Supplier != null &&
                Supplier.Statut == "Actif" &&
                await NewOrderCallbackAsync(Supplier))
                await LoadAsync();
        }

        [RelayCommand]
        public async Task OpenOrderAsync(PurchaseOrder order)
        {
            // Opening an order only shows its details; nothing is reloaded afterwards.
            if (order == null || ShowOrderDetailsAsync == null) return;
            await ShowOrderDetailsAsync(order);
        }

        [RelayCommand]
        public async Task ExportAsync()
        {
            // Nothing happens before the supplier is loaded or while the window has not set the
            // PDF export callback.
            if (Supplier != null && ExportPdfCallbackAsync != null)
            {
                await ExportPdfCallbackAsync(Supplier);
            }
        }
    }
}
