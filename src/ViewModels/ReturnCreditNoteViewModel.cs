/*
 * Runs a three-step return wizard that turns a paid sale into a credit note. Step 1 lists or
 * searches returnable sales. Step 2 builds one ReturnLineItemViewModel per sale line that still
 * has quantity left, with serial checkboxes for tracked products. Step 3 shows totals from
 * CreditNoteService.CalculatePreviewAsync and collects refund details. ValidateCreditNoteAsync
 * rebuilds the same request, checks refund fields, asks the view for admin approval when the
 * preview requires it, and calls CreditNoteService.CreateCreditNoteAsync. The view supplies the
 * ShowMessageAsync, RequestAdminAuthorizationAsync and RequestCloseAction delegates, and every
 * message is skipped while ShowMessageAsync is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class ReturnCreditNoteViewModel : ViewModelBase
    {
        /// <summary>
        /// Visibility flags for the three wizard panels; CurrentStep raises their change
        /// notifications, so they need no backing fields.
        /// </summary>
        public bool IsStep1 => CurrentStep == 1;
        public bool IsStep2 => CurrentStep == 2;
        public bool IsStep3 => CurrentStep == 3;

        /// <summary>
        /// Any step outside 1 to 3 falls back to the generic title.
        /// </summary>
        public string StepTitle => CurrentStep switch
        {
            1 => "Étape 1 sur 3 : Choix de la facture",
            2 => "Étape 2 sur 3 : Sélection des articles et motif du retour",
            3 => "Étape 3 sur 3 : Récapitulatif financier et mode de remboursement",
            _ => "Retour / Avoir"
        };

        /// <summary>
        /// Only the navigation commands and preselected-sale initialisation change the step, and
        /// BackToPreviousStep never goes below 1.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsStep1))]
        [NotifyPropertyChangedFor(nameof(IsStep2))]
        [NotifyPropertyChangedFor(nameof(IsStep3))]
        [NotifyPropertyChangedFor(nameof(StepTitle))]
        private int _currentStep = 1; // 1: Search, 2: Lines, 3: Confirm

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSearchNotice))]
        private string _searchNotice = string.Empty;

        /// <summary>
        /// Relies on SearchNotice never being null, which is why the search path turns a null
        /// description into an empty string.
        /// </summary>
        public bool HasSearchNotice => SearchNotice.Length > 0;

        [ObservableProperty]
        private ObservableCollection<Sale> _saleResults = new ObservableCollection<Sale>();

        [ObservableProperty]
        private Sale? _selectedSale;

        /// <summary>
        /// Kept in step with SelectedSale by OnSelectedSaleChanged, so bindings can use a plain
        /// bool instead of a null check.
        /// </summary>
        [ObservableProperty]
        private bool _hasSelectedSale;

        /// <summary>
        /// Cleared and rebuilt by SetupLinesForSaleAsync each time step 2 is entered for a sale.
        /// </summary>
        public ObservableCollection<ReturnLineItemViewModel> Lines { get; } = new ObservableCollection<ReturnLineItemViewModel>();

        public IReadOnlyList<string> EtatsRetour { get; } = new List<string> { "Revendable", "Défectueux", "Rebut" };

        public IReadOnlyList<string> Motifs { get; } = CreditNoteMotifs.All;

        /// <summary>
        /// When a sale is opened as a total cancellation, SetupLinesForSaleAsync replaces this
        /// default with "Annulation de vente".
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCommentaireMandatory))]
        private string _selectedMotif = "Produit défectueux";

        [ObservableProperty]
        private string _commentaire = string.Empty;

        /// <summary>
        /// Both ContinueToStep3Async and ValidateCreditNoteAsync block when this is true and
        /// Commentaire is blank.
        /// </summary>
        public bool IsCommentaireMandatory => SelectedMotif == "Autre";

        // Approval & Security
        [ObservableProperty]
        private decimal _previewTotalHT;

        /// <summary>
        /// These preview amounts are copied from the service result in UpdatePreviewAsync, or reset
        /// to zero when nothing is selected for return.
        /// </summary>
        [ObservableProperty]
        private decimal _previewTotalTVA;

        [ObservableProperty]
        private decimal _previewTotalTTC;

        /// <summary>
        /// PreviewMontantRembourse drives the later checks: refund fields are validated and sent
        /// only when it is above zero, and the cash-drawer check runs only when it is above zero.
        /// </summary>
        [ObservableProperty]
        private decimal _previewMontantImputeReste;

        [ObservableProperty]
        private decimal _previewMontantRembourse;

        /// <summary>
        /// Set from the preview; when true, ValidateCreditNoteAsync will not create the credit note
        /// until an admin is obtained.
        /// </summary>
        [ObservableProperty]
        private bool _requiresAdminAuth;

        [ObservableProperty]
        private string _adminAuthReason = string.Empty;

        /// <summary>
        /// Assigned only in ValidateCreditNoteAsync after a successful prompt. From then on it is
        /// reused by later validations on this instance without prompting again.
        /// </summary>
        [ObservableProperty]
        private User? _authorizedAdmin;

        /// <summary>
        /// No attribute notifies this property, so the code that sets AuthorizedAdmin raises its
        /// change by hand.
        /// </summary>
        public string AuthorizedAdminText => AuthorizedAdmin == null
            ? string.Empty
            : $"Autorisé par : {AuthorizedAdmin.Nom} ({AuthorizedAdmin.Email})";

        // Financial Refunding
        public IReadOnlyList<string> RefundModes { get; } = RefundMethods.All;

        /// <summary>
        /// Changing the mode re-runs the cash-drawer check and reloads the treasury account list
        /// through OnSelectedRefundModeChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMobileMoney))]
        [NotifyPropertyChangedFor(nameof(IsBankOrCheque))]
        [NotifyPropertyChangedFor(nameof(IsCash))]
        private string _selectedRefundMode = "Espèces";

        /// <summary>
        /// Uses a prefix test, so both "Mobile Money" and a composed value such as "Mobile Money
        /// (Wave)" count as mobile money.
        /// </summary>
        public bool IsMobileMoney => SelectedRefundMode.StartsWith("Mobile Money");
        public bool IsBankOrCheque => SelectedRefundMode == "Virement bancaire" || SelectedRefundMode == "Chèque";
        public bool IsCash => SelectedRefundMode == "Espèces";

        /// <summary>
        /// These operator names are matched against treasury accounts and built into the final
        /// refund mode label at validation.
        /// </summary>
        public IReadOnlyList<string> MobileMoneyOperators { get; } =
            new[] { "Orange Money", "MTN MoMo", "Moov Money", "Wave" };

        [ObservableProperty]
        private string _selectedOperator = "Wave";

        /// <summary>
        /// Holds only the accounts of the type that fits the current refund mode; it stays empty
        /// for cash.
        /// </summary>
        public ObservableCollection<Account> TreasuryAccounts { get; } = new ObservableCollection<Account>();

        /// <summary>
        /// Lazily filled on the first non-cash refresh and reused afterwards. A failed load caches
        /// an empty list, so later refreshes do not retry.
        /// </summary>
        private List<Account>? _allTreasuryAccounts;

        [ObservableProperty]
        private Account? _selectedTreasuryAccount;

        /// <summary>
        /// Computed, not notified automatically; RefreshTreasuryAccounts raises its change after
        /// every rebuild.
        /// </summary>
        public bool ShowTreasuryAccountSelector => !IsCash && TreasuryAccounts.Count > 0;

        /// <summary>
        /// Prevents a second validation from starting while one is in flight, and is reset in the
        /// finally block on every exit path.
        /// </summary>
        [ObservableProperty]
        private bool _isSubmitting;

        [ObservableProperty]
        private string _refundReference = string.Empty;

        [ObservableProperty]
        private string _cashSessionWarning = string.Empty;

        /// <summary>
        /// The remaining fee amounts are set by LoadRemainingFeesAsync and reset to zero whenever
        /// the selected sale changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasEmballagesRestants))]
        [NotifyPropertyChangedFor(nameof(EmballagesRestantsText))]
        private decimal _emballagesRestantsTTC;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPortEtTaxesRestants))]
        [NotifyPropertyChangedFor(nameof(PortEtTaxesRestantsText))]
        private decimal _portEtTaxesRestantsTTC;

        public bool HasEmballagesRestants => EmballagesRestantsTTC > 0;
        public bool HasPortEtTaxesRestants => PortEtTaxesRestantsTTC > 0;

        /// <summary>
        /// N0 formats with grouped thousands and no decimals under the current culture, for example
        /// 12500 shows as 12,500 in an English culture.
        /// </summary>
        public string EmballagesRestantsText => $"Reprendre les emballages / consignes ({EmballagesRestantsTTC:N0} FCFA)";
        public string PortEtTaxesRestantsText => $"Reprendre le port et les autres taxes ({PortEtTaxesRestantsTTC:N0} FCFA)";

        [ObservableProperty]
        private bool _includeEmballages;

        [ObservableProperty]
        private bool _includePortEtTaxes;

        /// <summary>
        /// A checked box counts only when its fee is above zero. With IncludeEmballages true but
        /// EmballagesRestantsTTC at 0, this part is false.
        /// </summary>
        private bool IncludesFees => (IncludeEmballages && HasEmballagesRestants) || (IncludePortEtTaxes && HasPortEtTaxesRestants);

        /// <summary>Frais accessoires (TTC) restant à reprendre sur la vente.</summary>
        private async Task LoadRemainingFeesAsync(int saleId)
        {
            // Runs without awaiting from OnSelectedSaleChanged, so failures are caught here rather
            // than lost.
            try
            {
                // Gets both remaining fee amounts, tax included, in a single call as a tuple.
                var (emballagesTTC, portEtTaxesTTC) = await CreditNoteService.GetRemainingFeesAsync(saleId);
                // La sélection peut avoir changé entre-temps : on ignore le résultat périmé.
                if (SelectedSale?.Id != saleId) return;
                // Setting these notifies the Has…Restants and …Text properties that drive the fee
                // checkboxes.
                EmballagesRestantsTTC = emballagesTTC;
                PortEtTaxesRestantsTTC = portEtTaxesTTC;
            }
            catch (Exception ex)
            {
                // On failure only a log entry is written, and both amounts stay at the zero set by
                // OnSelectedSaleChanged.
                Services.LoggerService.Log("AVOIR", $"Frais accessoires de la vente #{saleId} non lus : {ex.Message}");
            }
        }

        // Delegates to coordinate with the View
        public Func<string, Task>? ShowMessageAsync { get; set; }
        /// <summary>
        /// Receives the admin-approval reason from the preview and returns the approving user, or
        /// null if approval was refused.
        /// </summary>
        public Func<string, Task<User?>>? RequestAdminAuthorizationAsync { get; set; }
        /// <summary>
        /// Called with the saved credit note once creation succeeds, so the view can close.
        /// </summary>
        public Action<CreditNote>? RequestCloseAction { get; set; }

        /// <summary>
        /// Both startup paths run without awaiting and catch their own exceptions. A preselected
        /// sale goes straight to step 2, and otherwise the recent-sales list is loaded.
        /// </summary>
        public ReturnCreditNoteViewModel(int? preselectedSaleId = null, bool isTotalCancellation = false)
        {
            if (preselectedSaleId.HasValue)
            {
                _ = InitializeWithPreselectedSaleAsync(preselectedSaleId.Value, isTotalCancellation);
            }
            else
            {
                _ = LoadRecentSalesAsync();
            }
        }

        /// <summary>
        /// Lists up to 20 of the most recent sales with status "Payée" or "Partiellement payée"
        /// whose credit state is not "Total". It loads the customer, lines with product and serial,
        /// and existing credit notes.
        /// </summary>
        public async Task LoadRecentSalesAsync()
        {
            try
            {
                using var db = new AppDbContext();
                var sales = await db.Sales
                    .AsNoTracking()
                    .Include(s => s.Customer)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.Product)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.SerialNumber)
                    .Include(s => s.CreditNotes)
                    .Where(s => s.Statut == "Payée" || s.Statut == "Partiellement payée")
                    .Where(s => s.EtatAvoir != "Total") // Exclude fully refunded
                    .OrderByDescending(s => s.DateVente)
                    .Take(20)
                    .ToListAsync();

                // Assigning a new collection raises the property change, so the list control
                // rebinds to the new results.
                SaleResults = new ObservableCollection<Sale>(sales);
                // Auto-selects the newest sale only when nothing is selected yet, so an existing
                // choice survives a reload.
                if (SelectedSale == null && sales.Count > 0)
                {
                    SelectedSale = sales[0];
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erreur chargement ventes récentes : " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the query against the sale number, the free-text client name, the customer name,
        /// and each line's barcode, product reference or serial number. It keeps the same status
        /// filters as the recent list and caps results at 25.
        /// </summary>
        public async Task SearchSalesAsync(string query)
        {
            // Surrounding spaces are removed, so " ab12 " searches for "ab12"; a null or blank
            // query falls back to the recent list.
            var q = query?.Trim();
            // Cleared first so a notice from an earlier search never lingers over new results.
            SearchNotice = string.Empty;
            if (string.IsNullOrWhiteSpace(q))
            {
                await LoadRecentSalesAsync();
                return;
            }

            try
            {
                using var db = new AppDbContext();
                // Both sides are lowercased so the Contains tests match regardless of case.
                var lowerQ = q.ToLower();
                var sales = await db.Sales
                    .AsNoTracking()
                    .Include(s => s.Customer)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.Product)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.SerialNumber)
                    .Include(s => s.CreditNotes)
                    .Where(s => s.Statut == "Payée" || s.Statut == "Partiellement payée")
                    .Where(s => s.EtatAvoir != "Total")
                    .Where(s => (s.Numero != null && s.Numero.ToLower().Contains(lowerQ))
                             || (s.NomClient != null && s.NomClient.ToLower().Contains(lowerQ))
                             || (s.Customer != null && s.Customer.Nom.ToLower().Contains(lowerQ))
                             || s.Lines.Any(l => (l.Product != null && l.Product.CodeBarre != null && l.Product.CodeBarre.ToLower().Contains(lowerQ))
                                              || (l.Product != null && l.Product.Reference != null && l.Product.Reference.ToLower().Contains(lowerQ))
                                              || (l.SerialNumber != null && l.SerialNumber.Numero.ToLower().Contains(lowerQ))))
                    .OrderByDescending(s => s.DateVente)
                    .Take(25)
                    .ToListAsync();

                SaleResults = new ObservableCollection<Sale>(sales);
                // Unlike the recent list, a search always moves the selection to its first hit,
                // and this triggers the fee reload.
                if (sales.Count > 0)
                {
                    SelectedSale = sales[0];
                }
                else
                {
                    // Rien dans les ventes POS : on vérifie le registre des imports historiques (N/D)
                    // pour expliquer pourquoi ce numéro de série n'est pas retournable.
                    SearchNotice = await Services.Import.ImportService.DescribeHistoricalSerialAsync(db, q) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erreur recherche ventes : " + ex.Message);
            }
        }

        /// <summary>
        /// Loads one sale by id with the same related data as the lists. If no sale has that id,
        /// the wizard silently stays on step 1 with an empty list.
        /// </summary>
        public async Task InitializeWithPreselectedSaleAsync(int saleId, bool isTotalCancellation)
        {
            try
            {
                using var db = new AppDbContext();
                var sale = await db.Sales
                    .AsNoTracking()
                    .Include(s => s.Customer)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.Product)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.SerialNumber)
                    .Include(s => s.CreditNotes)
                    .FirstOrDefaultAsync(s => s.Id == saleId);

                if (sale != null)
                {
                    SelectedSale = sale;
                    await SetupLinesForSaleAsync(sale, isTotalCancellation);
                    // Set after the lines are built, so step 2 appears already filled in.
                    CurrentStep = 2; // Jump directly to returning items if preselected
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erreur initialisation vente préselectionnée : " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds Lines from the sale's lines in Id order. When prefillAll is true, every
        /// returnable quantity or serial is pre-checked.
        /// </summary>
        private async Task SetupLinesForSaleAsync(Sale sale, bool prefillAll)
        {
            Lines.Clear();

            using var db = new AppDbContext();
            // Loads every serial with status "Vendu" once, and each tracked line then filters this
            // list in memory.
            var soldSerials = await db.SerialNumbers
                .AsNoTracking()
                .Where(sn => sn.Statut == "Vendu")
                .ToListAsync();

            foreach (var sl in sale.Lines.OrderBy(l => l.Id))
            {
                // Remaining returnable quantity, floored at zero. For example, sold 5 and already
                // returned 2 gives 3; a line with 0 left is skipped.
                var availableQty = Math.Max(0, sl.Quantite - sl.QuantiteRetournee);
                if (availableQty <= 0) continue;

                // Net unit price from the line total, rounded to 2 decimals: 10000 over 3 units
                // gives 3333.33. A zero quantity gives 0 instead of dividing by zero.
                decimal pu = sl.Quantite > 0 ? Math.Round(sl.TotalLigne / sl.Quantite, 2) : 0;
                // Falls back to the product's purchase price when the line recorded no positive
                // unit cost, and to 0 without a product.
                var uCost = sl.CoutUnitaire > 0 ? sl.CoutUnitaire : (sl.Product?.PrixAchat ?? 0);

                var lineVm = new ReturnLineItemViewModel
                {
                    SaleLineId = sl.Id,
                    ProductId = sl.ProductId,
                    ProductName = sl.EffectiveProductName,
                    Reference = sl.EffectiveReference,
                    TracksSerialNumbers = sl.Product?.TracksSerialNumbers ?? false,
                    UnitCost = uCost,
                    QuantiteVendue = sl.Quantite,
                    QuantiteDejaRetournee = sl.QuantiteRetournee,
                    QuantityDecimals = sl.Product?.QuantityDecimals ?? 0,
                    PrixUnitaireNet = pu,
                    TotalLigneTTC = sl.TotalLigne,
                    EtatRetour = "Revendable",
                    OnLineChanged = () => _ = UpdatePreviewAsync()
                };

                if (lineVm.TracksSerialNumbers)
                {
                    // Candidates are all sold serials of the product, narrowed to exactly one when
                    // the sale line recorded a specific serial.
                    var productSerials = soldSerials.Where(s => s.ProductId == sl.ProductId).ToList();
                    if (sl.SerialNumberId.HasValue)
                    {
                        productSerials = soldSerials.Where(s => s.Id == sl.SerialNumberId.Value).ToList();
                    }

                    foreach (var s in productSerials)
                    {
                        var sVm = new ReturnSerialItemViewModel
                        {
                            SerialNumberId = s.Id,
                            Numero = s.Numero,
                            IsSelected = prefillAll,
                            OnSelectionChanged = () =>
                            {
                                // For tracked products the quantity to return always equals the
                                // number of ticked serials.
                                lineVm.QuantiteARetourner = lineVm.AvailableSerials.Count(x => x.IsSelected);
                            }
                        };
                        lineVm.AvailableSerials.Add(sVm);
                    }

                    // Pre-ticked serials did not fire the selection callback, so the quantity is
                    // set here to match them.
                    if (prefillAll)
                    {
                        lineVm.QuantiteARetourner = lineVm.AvailableSerials.Count(x => x.IsSelected);
                    }
                }
                else
                {
                    if (prefillAll)
                    {
                        // Without serials, a full cancellation returns the whole remaining
                        // quantity computed above.
                        lineVm.QuantiteARetourner = availableQty;
                    }
                }

                Lines.Add(lineVm);
            }

            if (prefillAll)
            {
                // A total cancellation forces this motif, which also means no comment is required.
                SelectedMotif = "Annulation de vente";
            }

            // Pre-sélection du mode de remboursement selon la façon dont la vente a été encaissée
            var modePaiement = sale.ModePaiement;
            // Maps the sale's payment mode to a refund mode by prefix; an unknown non-empty mode
            // becomes cash. An empty mode keeps the current choice.
            if (!string.IsNullOrWhiteSpace(modePaiement))
            {
                if (modePaiement.StartsWith("Espèces")) SelectedRefundMode = "Espèces";
                else if (modePaiement.StartsWith("Mobile Money")) SelectedRefundMode = "Mobile Money";
                else if (modePaiement.StartsWith("Virement bancaire")) SelectedRefundMode = "Virement bancaire";
                else if (modePaiement.StartsWith("Chèque")) SelectedRefundMode = "Chèque";
                else SelectedRefundMode = "Espèces";
            }

            // Ensures the totals reflect the freshly built lines, including prefilled quantities.
            await UpdatePreviewAsync();
        }

        [RelayCommand]
        public async Task ContinueToStep2Async()
        {
            if (SelectedSale == null)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Veuillez sélectionner une facture de vente.");
                return;
            }

            // Rebuilds the lines without prefill, so returning to step 1 and continuing again
            // discards quantities entered earlier.
            await SetupLinesForSaleAsync(SelectedSale, false);
            CurrentStep = 2;
        }

        [RelayCommand]
        public async Task ContinueToStep3Async()
        {
            // Adds up all quantities to return; the step also passes when the sale still has
            // remaining fees, even with zero items.
            var totalToRetourner = Lines.Sum(l => l.QuantiteARetourner);
            if (totalToRetourner <= 0 && !HasEmballagesRestants && !HasPortEtTaxesRestants)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Veuillez sélectionner au moins un article ou numéro de série à retourner.");
                return;
            }

            // Commentaire mandatory if "Autre" is selected
            if (SelectedMotif == "Autre" && string.IsNullOrWhiteSpace(Commentaire))
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Le motif « Autre » exige un commentaire explicatif.");
                return;
            }

            // Refreshes the totals so step 3 shows figures for the final selection.
            await UpdatePreviewAsync();
            CurrentStep = 3;
        }

        [RelayCommand]
        public void BackToPreviousStep()
        {
            if (CurrentStep > 1)
            {
                CurrentStep--;
            }
        }

        /// <summary>
        /// Turns the current selection into a CreditNoteCreateRequest and copies the service's
        /// preview amounts and approval requirement into the bound properties.
        /// </summary>
        public async Task UpdatePreviewAsync()
        {
            if (SelectedSale == null) return;

            var reqLines = new List<CreditNoteLineRequest>();
            foreach (var l in Lines.Where(l => l.QuantiteARetourner > 0))
            {
                // Serial-tracked lines send one request per ticked serial with quantity 1, so
                // three ticked serials give three requests.
                if (l.TracksSerialNumbers)
                {
                    foreach (var serial in l.AvailableSerials.Where(s => s.IsSelected))
                    {
                        reqLines.Add(new CreditNoteLineRequest
                        {
                            SaleLineId = l.SaleLineId,
                            SerialNumberId = serial.SerialNumberId,
                            Quantite = 1m,
                            EtatRetour = l.EtatRetour
                        });
                    }
                }
                else
                {
                    reqLines.Add(new CreditNoteLineRequest
                    {
                        SaleLineId = l.SaleLineId,
                        SerialNumberId = null,
                        Quantite = l.QuantiteARetourner,
                        EtatRetour = l.EtatRetour
                    });
                }
            }

            // With nothing to return and no fees, it zeroes the totals and clears the approval
            // requirement without calling the service.
            if (reqLines.Count == 0 && !IncludesFees)
            {
                PreviewTotalHT = 0;
                PreviewTotalTVA = 0;
                PreviewTotalTTC = 0;
                PreviewMontantImputeReste = 0;
                PreviewMontantRembourse = 0;
                RequiresAdminAuth = false;
                AdminAuthReason = string.Empty;
                return;
            }

            var request = new CreditNoteCreateRequest
            {
                SaleId = SelectedSale.Id,
                Motif = SelectedMotif,
                Commentaire = Commentaire,
                Lines = reqLines,
                ModeRemboursement = SelectedRefundMode,
                OperateurRemboursement = IsMobileMoney ? SelectedOperator : null,
                ReferenceRemboursement = RefundReference,
                IncludeEmballages = IncludeEmballages,
                IncludePortEtTaxes = IncludePortEtTaxes
            };

            // The session user is passed as is, and may be null here; only validation insists on a
            // logged-in user.
            var currentUser = Common.CurrentSession.CurrentUser;
            var preview = await CreditNoteService.CalculatePreviewAsync(request, currentUser);

            PreviewTotalHT = preview.TotalHT;
            PreviewTotalTVA = preview.TotalTVA;
            PreviewTotalTTC = preview.TotalTTC;
            PreviewMontantImputeReste = preview.MontantImputeReste;
            PreviewMontantRembourse = preview.MontantRembourse;

            RequiresAdminAuth = preview.RequiresAdminAuth;
            AdminAuthReason = preview.AdminAuthReason ?? string.Empty;

            // Runs after the refund amount changes, because the cash warning depends on it.
            CheckCashSessionState();
        }

        /// <summary>
        /// Warns, without blocking, when a cash refund is due but no session with status "Ouverte"
        /// exists, or when its expected cash is below the refund. For example, 20000 available
        /// against 35000 required gives the shortage message.
        /// </summary>
        private void CheckCashSessionState()
        {
            CashSessionWarning = string.Empty;
            if (PreviewMontantRembourse > 0 && IsCash)
            {
                using var db = new AppDbContext();
                var session = db.CashSessions.FirstOrDefault(s => s.Statut == "Ouverte");
                if (session == null)
                {
                    CashSessionWarning = "Aucune session de caisse n'est ouverte. Un remboursement en espèces nécessite une caisse ouverte.";
                    return;
                }

                var soldeActuel = CashRegisterService.ComputeExpectedCash(session.Id, db);
                if (soldeActuel < PreviewMontantRembourse)
                {
                    CashSessionWarning = $"Espèces insuffisantes en caisse (Disponibles : {soldeActuel:N0} FCFA, Requis : {PreviewMontantRembourse:N0} FCFA).";
                }
            }
        }

        /// <summary>
        /// Rebuilds TreasuryAccounts for the current refund mode. Active "MobileMoney" accounts are
        /// used for mobile money, and active "Banque" accounts, except number "521", for bank or
        /// cheque. Cash clears the list and the selection.
        /// </summary>
        private void RefreshTreasuryAccounts()
        {
            TreasuryAccounts.Clear();
            if (IsCash)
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
                        .Where(a => a.Actif && (a.Type == "MobileMoney"
                            || (a.Type == "Banque" && a.Numero != "521")))
                        .OrderBy(a => a.Numero)
                        .ToList();
                }
                catch { _allTreasuryAccounts = new List<Account>(); }
            }

            // Any non-cash mode that is not mobile money, such as a bank transfer or a cheque,
            // uses the bank accounts.
            var targetType = IsMobileMoney ? "MobileMoney" : "Banque";
            var accounts = _allTreasuryAccounts.Where(a => a.Type == targetType).ToList();
            foreach (var acc in accounts) TreasuryAccounts.Add(acc);

            // Direct match by selected operator.
            // Fallback to first available compatible account.
            var matched = IsMobileMoney
                ? AccountingService.MatchTreasuryAccountByOperator(accounts, SelectedOperator)
                : null;
            // Prefers the account matched to the operator, then the first account of the right
            // type, and is null when none exists.
            SelectedTreasuryAccount = matched ?? accounts.FirstOrDefault();
            OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
        }

        /// <summary>
        /// Re-checks everything at submission, because the fields may have changed since step 3. It
        /// builds the request like UpdatePreviewAsync, checks refund fields and admin approval,
        /// then creates the credit note and asks the view to close.
        /// </summary>
        [RelayCommand]
        public async Task ValidateCreditNoteAsync()
        {
            // The guard stops double submission from repeated clicks while the save is awaited.
            if (IsSubmitting) return;
            if (SelectedSale == null) return;

            try
            {
                IsSubmitting = true;

                // Build line requests
                var reqLines = new List<CreditNoteLineRequest>();
                foreach (var l in Lines.Where(l => l.QuantiteARetourner > 0))
                {
                    if (l.TracksSerialNumbers)
                    {
                        foreach (var serial in l.AvailableSerials.Where(s => s.IsSelected))
                        {
                            reqLines.Add(new CreditNoteLineRequest
                            {
                                SaleLineId = l.SaleLineId,
                                SerialNumberId = serial.SerialNumberId,
                                Quantite = 1m,
                                EtatRetour = l.EtatRetour
                            });
                        }
                    }
                    else
                    {
                        reqLines.Add(new CreditNoteLineRequest
                        {
                            SaleLineId = l.SaleLineId,
                            SerialNumberId = null,
                            Quantite = l.QuantiteARetourner,
                            EtatRetour = l.EtatRetour
                        });
                    }
                }

                if (reqLines.Count == 0 && !IncludesFees)
                {
                    if (ShowMessageAsync != null)
                        await ShowMessageAsync("Aucun article sélectionné pour le retour.");
                    return;
                }

                if (SelectedMotif == "Autre" && string.IsNullOrWhiteSpace(Commentaire))
                {
                    if (ShowMessageAsync != null)
                        await ShowMessageAsync("Le motif « Autre » nécessite un commentaire explicatif.");
                    return;
                }

                // Validate refund parameters
                string finalRefundMode = SelectedRefundMode;
                // The trimmed reference is what is checked and sent, so a reference of only spaces
                // counts as missing.
                string finalRef = RefundReference?.Trim() ?? string.Empty;

                // Refund checks rely on the last computed preview; with nothing to pay back, mode,
                // operator and reference are not required.
                if (PreviewMontantRembourse > 0)
                {
                    if (IsMobileMoney)
                    {
                        if (string.IsNullOrWhiteSpace(SelectedOperator))
                        {
                            if (ShowMessageAsync != null)
                                await ShowMessageAsync("Veuillez sélectionner un opérateur Mobile Money.");
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(finalRef))
                        {
                            if (ShowMessageAsync != null)
                                await ShowMessageAsync("La référence de transaction Mobile Money est obligatoire.");
                            return;
                        }
                        // The stored mode names the operator, for example "Mobile Money (Wave)".
                        finalRefundMode = $"Mobile Money ({SelectedOperator})";
                    }
                    else if (IsBankOrCheque)
                    {
                        if (string.IsNullOrWhiteSpace(finalRef))
                        {
                            if (ShowMessageAsync != null)
                                await ShowMessageAsync($"La référence ({SelectedRefundMode}) est obligatoire.");
                            return;
                        }
                    }
                }

                var authorizedAdminName = AuthorizedAdmin;
                if (RequiresAdminAuth && authorizedAdminName == null)
                {
                    if (RequestAdminAuthorizationAsync != null)
                    {
                        // A null result means the approval prompt was cancelled or refused, and
                        // nothing is saved.
                        var admin = await RequestAdminAuthorizationAsync(AdminAuthReason);
                        if (admin == null)
                        {
                            if (ShowMessageAsync != null)
                                await ShowMessageAsync("L'opération nécessite l'approbation d'un administrateur.");
                            return;
                        }
                        AuthorizedAdmin = admin;
                        OnPropertyChanged(nameof(AuthorizedAdminText));
                        authorizedAdminName = admin;
                    }
                    else
                    {
                        if (ShowMessageAsync != null)
                            await ShowMessageAsync("Autorisation administrateur requise.");
                        return;
                    }
                }

                var request = new CreditNoteCreateRequest
                {
                    SaleId = SelectedSale.Id,
                    Motif = SelectedMotif,
                    Commentaire = Commentaire,
                    Lines = reqLines,
                    ModeRemboursement = PreviewMontantRembourse > 0 ? finalRefundMode : null,
                    OperateurRemboursement = (PreviewMontantRembourse > 0 && IsMobileMoney) ? SelectedOperator : null,
                    ReferenceRemboursement = PreviewMontantRembourse > 0 ? finalRef : null,
                    // Compte de trésorerie choisi, sans objet pour un remboursement en espèces
                    TreasuryAccountId = (PreviewMontantRembourse > 0 && !IsCash) ? SelectedTreasuryAccount?.Id : null,
                    IncludeEmballages = IncludeEmballages,
                    IncludePortEtTaxes = IncludePortEtTaxes
                };

                // A missing session user throws here, and the catch below shows it as a validation
                // error.
                var cuUser = Common.CurrentSession.CurrentUser
                    ?? throw new System.InvalidOperationException("Utilisateur non connecté.");
                // Only the approving admin's name is passed, or null when no approval was needed.
                var creditNote = await CreditNoteService.CreateCreditNoteAsync(request, cuUser, authorizedAdminName?.Nom);

                if (ShowMessageAsync != null)
                    await ShowMessageAsync($"L'avoir {creditNote.Numero} a été validé avec succès (TTC : {creditNote.TotalTTC:N0} FCFA).");

                RequestCloseAction?.Invoke(creditNote);
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync("Erreur lors de la validation de l'avoir : " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including early returns for validation messages, so the
                // command becomes usable again.
                IsSubmitting = false;
            }
        }

        partial void OnSearchTextChanged(string value)
        {
            // Each text change starts a search without awaiting it.
            _ = SearchSalesAsync(value);
        }

        /// <summary>
        /// Keeps HasSelectedSale in step, clears both fee choices and amounts, then starts loading
        /// the new sale's remaining fees.
        /// </summary>
        partial void OnSelectedSaleChanged(Sale? value)
        {
            HasSelectedSale = value != null;

            // Fresh selection never inherits the previous sale's fee choices.
            IncludeEmballages = false;
            IncludePortEtTaxes = false;
            EmballagesRestantsTTC = 0;
            PortEtTaxesRestantsTTC = 0;

            if (value != null)
                _ = LoadRemainingFeesAsync(value.Id);
        }

        /// <summary>
        /// Ticking or unticking a fee changes the totals, so the preview is recomputed.
        /// </summary>
        partial void OnIncludeEmballagesChanged(bool value) => _ = UpdatePreviewAsync();

        partial void OnIncludePortEtTaxesChanged(bool value) => _ = UpdatePreviewAsync();

        partial void OnSelectedMotifChanged(string value) => OnPropertyChanged(nameof(IsCommentaireMandatory));

        /// <summary>
        /// Re-runs the cash check with the new mode and reloads the matching treasury accounts.
        /// </summary>
        partial void OnSelectedRefundModeChanged(string value)
        {
            CheckCashSessionState();
            RefreshTreasuryAccounts();
        }

        /// <summary>
        /// The operator only affects account matching for mobile money, so other modes skip the
        /// refresh.
        /// </summary>
        partial void OnSelectedOperatorChanged(string value)
        {
            if (IsMobileMoney)
                RefreshTreasuryAccounts();
        }
    }
}
