/*
 * Builds or edits a supplier purchase order. The constructor loads active suppliers and the
 * purchasable product catalogue. For an existing order it then restores the header and rebuilds
 * one line view model per stored purchase line. Lines come from AddLine (a chosen product or its
 * variants, entered in purchase units and converted to sale units) or from scanning a variant code
 * into the search box, which adds a line at once. Adding, removing or editing a line recalculates
 * the totals and marks the order as changed. ValidateAsync hands the lines to PurchaseOrderService
 * and raises RequestClose(true), while CancelAsync confirms before discarding pending changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class NewPurchaseOrderViewModel : ViewModelBase
{
    /// <summary>
    /// Null when creating a new order. When set, it switches the title and button text, stops the
    /// delivery date from being recalculated, and is sent as OrderId on save.
    /// </summary>
    private readonly int? _editingOrderId;
    /// <summary>
    /// Every database access opens its own context through this factory inside a using block, so
    /// entities read here stay detached once the block ends.
    /// </summary>
    private readonly Func<AppDbContext> _newContext;
    /// <summary>
    /// ValidateAsync uses this user first and falls back to Common.CurrentSession.CurrentUser when
    /// it is null.
    /// </summary>
    private readonly User? _currentUser;

    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<Product> FilteredProducts { get; } = [];
    public ObservableCollection<OrderLineItemViewModel> Lines { get; } = [];

    /// <summary>Variantes du produit sélectionné : quantité à commander par variante.</summary>
    public ObservableCollection<VariantOrderEntry> VariantEntries { get; } = [];

    /// <summary>
    /// Purchasable products sorted by name, loaded once by LoadSuppliersAndProducts;
    /// ApplyProductSearch filters this list in memory without querying again.
    /// </summary>
    private List<Product> _allProductsCache = [];

    [ObservablePropertyAttribute]
    private DateTimeOffset? _dateCommande = DateTimeOffset.Now;

    [ObservablePropertyAttribute]
    private Supplier? _selectedSupplier;

    [ObservablePropertyAttribute]
    private string _notes = string.Empty;

    [ObservablePropertyAttribute]
    private string _productSearchText = string.Empty;

    [ObservablePropertyAttribute]
    private Product? _selectedProduct;

    [ObservablePropertyAttribute]
    private decimal _quantityToAdd = 1;

    [ObservablePropertyAttribute]
    private decimal _unitCostToAdd;

    /// <summary>
    /// Default VAT rate; 18 is also the fallback whenever a product's TauxTva is 0 or less.
    /// </summary>
    [ObservablePropertyAttribute]
    private decimal _tvaRateToAdd = 18;

    [ObservablePropertyAttribute]
    private string _errorMessage = string.Empty;

    [ObservablePropertyAttribute]
    private decimal _totalHT;

    [ObservablePropertyAttribute]
    private decimal _totalTVA;

    [ObservablePropertyAttribute]
    private decimal _totalTTC;

    /// <summary>
    /// Set by every line add, removal or edit and by a scanned variant; reset after loading an
    /// existing order and after a successful save; CancelAsync reads it.
    /// </summary>
    [ObservablePropertyAttribute]
    private bool _hasUnsavedChanges;

    /// <summary>Date prévisionnelle de livraison de la commande entière.</summary>
    [ObservablePropertyAttribute]
    private DateTimeOffset? _dateLivraisonPrevue;

    /// <summary>Nombre de décimales de la quantité pour le produit sélectionné.</summary>
    public int QuantityToAddDecimals => SelectedProduct != null && !SelectedProduct.HasPurchaseUnit ? SelectedProduct.QuantityDecimals : 0;

    /// <summary>Format de saisie de la quantité, pour le produit sélectionné.</summary>
    public string QuantityToAddFormat => Common.Qty.InputFormat(QuantityToAddDecimals);
    public string WindowTitle => _editingOrderId.HasValue ? "Modifier la commande" : "Nouvelle commande fournisseur";
    public string ValidateButtonText => _editingOrderId.HasValue ? "Enregistrer les modifications" : "Créer la commande";

    /// <summary>Exécuté depuis la vue (ouvre un dialogue d'ajout de fournisseur). Retourne true si un fournisseur a été ajouté.</summary>
    public Func<Task<bool>>? ShowAddNewSupplierDialogAsync { get; set; }

    /// <summary>Affiche le dialogue de confirmation avant de quitter sans enregistrer.</summary>
    public Func<string, Task<bool>>? ConfirmDiscardAsync { get; set; }

    /// <summary>bool = true si la commande a été validée et créée en base.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Step order matters: the edit id and context factory are assigned before loading, because
    /// loading may select a supplier, and that selection runs OnSelectedSupplierChanged, which
    /// checks _editingOrderId and opens contexts.
    /// </summary>
    public NewPurchaseOrderViewModel(PurchaseOrder? existingOrder = null, Supplier? preselectedSupplier = null, Func<AppDbContext>? contextFactory = null, User? currentUser = null)
    {
        _editingOrderId = existingOrder?.Id;
        _newContext = contextFactory ?? (() => new AppDbContext());
        _currentUser = currentUser;

        LoadSuppliersAndProducts();

        // The supplier of an existing order may be archived or inactive and so absent from the
        // filtered list; it is fetched and appended so the SelectedSupplier lookup below can still
        // find it.
        if (existingOrder?.SupplierId is int existingSupplierId && Suppliers.All(s => s.Id != existingSupplierId))
        {
            using AppDbContext db = _newContext();
            Supplier? archived = db.Suppliers.FirstOrDefault(s => s.Id == existingSupplierId);

            if (archived != null)
            {
                Suppliers.Add(archived);
            }
        }

        if (existingOrder != null)
        {
            // In edit mode OnDateCommandeChanged returns early, so setting the order date here
            // leaves the stored delivery date intact.
            DateCommande = new DateTimeOffset(existingOrder.DateCommande);
            DateLivraisonPrevue = existingOrder.DateLivraisonPrevue.HasValue ? new DateTimeOffset(existingOrder.DateLivraisonPrevue.Value) : null;
            Notes = existingOrder.Notes ?? string.Empty;
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == existingOrder.SupplierId);

            using AppDbContext db = _newContext();

            // The stored lines are read into a list first, and each line then runs its own
            // Products query for the sale unit, falling back to "Unité" when no product matches.
            foreach (PurchaseLine purchaseLine in db.PurchaseLines.Where(purchaseLine => purchaseLine.PurchaseOrderId == existingOrder.Id).ToList())
            {
                OrderLineItemViewModel line = new()
                {
                    ProductId = purchaseLine.ProductId,
                    ProductName = purchaseLine.ProductName,
                    Reference = purchaseLine.Reference,
                    Quantite = purchaseLine.QuantiteCommandee,
                    CoutUnitaireHT = purchaseLine.CoutUnitaireHT,
                    TauxTVA = purchaseLine.TauxTVA,
                    UniteAchat = purchaseLine.UniteAchat,
                    FacteurConversion = purchaseLine.FacteurConversion,
                    VariantId = purchaseLine.VariantId,
                    UniteVente = db.Products.Where(p => p.Id == purchaseLine.ProductId).Select(p => p.UniteMesure).FirstOrDefault() ?? "Unité"
                };

                // Subscribed only after the initializer has run, so loading the values does not
                // count as an edit.
                line.Changed += OnLineChanged;
                Lines.Add(line);
            }

            RecalculateTotals();
            // The loaded order starts with no pending changes, so Cancel closes without asking.
            HasUnsavedChanges = false;
        }
        else if (preselectedSupplier != null)
        {
            // Looked up by Id so the selected instance comes from Suppliers; if the preselected
            // supplier is not in the active list, this sets SelectedSupplier to null and replaces
            // the first-supplier default chosen during loading.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == preselectedSupplier.Id);
        }
    }

    private void LoadSuppliersAndProducts()
    {
        using AppDbContext db = _newContext();

        Suppliers.Clear();

        // Only suppliers that are not archived and have Statut "Actif", ordered by name.
        foreach (Supplier supplier in db.Suppliers.Where(supplier => !supplier.IsArchived && supplier.Statut == "Actif").OrderBy(supplier => supplier.Name))
        {
            Suppliers.Add(supplier);
        }

        // Defaults to the first supplier; in create mode the change handler then seeds the
        // expected delivery date from that supplier's lead time.
        if (SelectedSupplier == null && Suppliers.Count > 0)
        {
            SelectedSupplier = Suppliers[0];
        }

        // Cached once; the purchasable filter comes from ProductService.
        _allProductsCache = [.. ProductService.Purchasable(db.Products).OrderBy(p => p.Name)];

        // Fills FilteredProducts and selects the first product, which also loads its suggested
        // cost and variants.
        ApplyProductSearch();
    }

    partial void OnSelectedSupplierChanged(Supplier? value)
    {
        // Sur une commande existante, la date prévue est celle enregistrée :
        // on ne la recalcule jamais depuis le délai du fournisseur.
        if (_editingOrderId.HasValue)
        {
            return;
        }

        // Expected delivery is the order date plus the supplier's lead time in days, e.g. a 7-day
        // lead gives a date 7 days after the order date; the result is null when either value is
        // missing.
        DateLivraisonPrevue = value?.DelaiLivraisonJours is int days && DateCommande != null ? DateCommande.Value.AddDays(days) : null;
    }

    partial void OnDateCommandeChanged(DateTimeOffset? value)
    {
        if (_editingOrderId.HasValue)
        {
            return;
        }

        // Unlike a supplier change, clearing the date or having no lead time leaves the previous
        // delivery date untouched here.
        if (SelectedSupplier?.DelaiLivraisonJours is int days && value != null)
        {
            DateLivraisonPrevue = value.Value.AddDays(days);
        }
    }

    partial void OnProductSearchTextChanged(string value)
    {
        // A matched variant code adds a line and clears the search text. That clear re-enters this
        // handler with empty text, which fails the length check and re-filters the full list.
        if (!TryAddScannedVariant(value))
        {
            ApplyProductSearch();
        }
    }

    /// <summary>
    /// Si la recherche contient le code-barres (ou la référence) d'une VARIANTE,
    /// on l'ajoute à la commande directement — avec ses propres coût, référence
    /// et quantité — au lieu de compter le PRODUIT. On travaille sur la variante,
    /// jamais sur le produit parent (leur stock est distinct).
    /// </summary>
    private bool TryAddScannedVariant(string code)
    {
        // Blank input or text shorter than 3 trimmed characters is treated as ordinary search
        // text.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length < 3)
        {
            return false;
        }

        using AppDbContext db = _newContext();
        // The async lookup is awaited synchronously because property change handlers are
        // synchronous, so the calling thread waits for the query.
        VariantMatch? match = VariantService.FindByCodeAsync(db, code, false).GetAwaiter().GetResult();

        // Only products that have variants, can be purchased and are not archived qualify; any
        // other match falls through to normal product filtering.
        if (match == null || !match.Product.HasVariants || !match.Product.CanBePurchased || match.Product.IsArchived)
        {
            return false;
        }

        OrderLineItemViewModel? existing = Lines.FirstOrDefault(l => l.ProductId == match.Product.Id && l.VariantId == match.Variant.Id);
        // Line quantities are held in sale units, so one scan adds one purchase unit: with a
        // factor of 12, an existing line grows by 12.
        decimal factor = match.Product.HasPurchaseUnit ? match.Product.FacteurConversion : 1m;

        if (existing != null)
        {
            existing.Quantite += factor;
        }
        else
        {
            // The cost is the variant's purchase price, or the product's when the variant's is 0
            // or less, multiplied by the factor to give a per-purchase-unit cost, because
            // AddVariantLine divides it back (500 × 12 = 6000 passed, 500 stored).
            AddVariantLine(match.Product, match.Variant.Id, match.Variant.Libelle, match.Variant.Reference, 1m, (match.Variant.PrixAchat > 0 ? match.Variant.PrixAchat : match.Product.PrixAchat) * factor);
        }

        ErrorMessage = string.Empty;
        HasUnsavedChanges = true;
        RecalculateTotals();
        // Clearing the text stops the same code from being added again on the next change.
        ProductSearchText = string.Empty;
        return true;
    }

    private void ApplyProductSearch()
    {
        FilteredProducts.Clear();

        IEnumerable<Product> filtered = _allProductsCache;

        if (!string.IsNullOrWhiteSpace(ProductSearchText))
        {
            // Recherche partielle sur le nom, la référence ou le code-barres du produit.
            string search = ProductSearchText.Trim().ToLowerInvariant();
            // Case-insensitive substring match on name, reference or barcode; a null field never
            // matches.
            filtered = filtered.Where(p =>
                (p.Name?.ToLowerInvariant().Contains(search) ?? false)
                || (p.Reference?.ToLowerInvariant().Contains(search) ?? false)
                || (p.CodeBarre?.ToLowerInvariant().Contains(search) ?? false));
        }

        foreach (Product product in filtered)
        {
            FilteredProducts.Add(product);
        }

        // The current selection stays while it is still visible; otherwise the first match is
        // chosen, or null when nothing matches.
        if (SelectedProduct == null || !FilteredProducts.Contains(SelectedProduct))
        {
            SelectedProduct = FilteredProducts.FirstOrDefault();
        }
    }

    partial void OnSelectedProductChanged(Product? value)
    {
        OnPropertyChanged(nameof(QuantityToAddDecimals));
        OnPropertyChanged(nameof(QuantityToAddFormat));

        if (value != null)
        {
            // Montants entiers (CFA, sans décimales) : le coût suggéré est arrondi.
            decimal baseCost = value.PrixAchat > 0 ? value.PrixAchat : Math.Round(value.Price / 1.18m, 0);
            // Products with a purchase unit show the cost per purchase unit: 1000 × 12 = 12000.
            UnitCostToAdd = value.HasPurchaseUnit ? Math.Round(baseCost * value.FacteurConversion, 0) : baseCost;
            TvaRateToAdd = value.TauxTva > 0 ? value.TauxTva : 18m;
            QuantityToAdd = 1m;
        }

        // Rebuilt on every selection, so quantities typed for the previous product's variants are
        // dropped.
        VariantEntries.Clear();
        if (value != null && value.HasVariants)
        {
            using AppDbContext db = _newContext();
            decimal factor = value.HasPurchaseUnit ? value.FacteurConversion : 1m;

            // Only non-archived variants, ordered by SortOrder then Id; each cost is per purchase
            // unit and rounded to whole units.
            foreach (ProductVariant variant in db.ProductVariants
                .Where(v => v.ProductId == value.Id && !v.IsArchived)
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Id)
                .ToList())
            {
                VariantEntries.Add(new VariantOrderEntry
                {
                    VariantId = variant.Id,
                    Label = variant.Libelle,
                    Reference = variant.Reference,
                    Stock = variant.Quantity,
                    Cost = Math.Round((variant.PrixAchat > 0 ? variant.PrixAchat : value.PrixAchat) * factor, 0)
                });
            }
        }

        // These computed properties depend on SelectedProduct and are not generated, so the view
        // is notified by hand.
        OnPropertyChanged(nameof(SelectedHasVariants));
        OnPropertyChanged(nameof(SelectedHasNoVariants));
        OnPropertyChanged(nameof(QuantityToAddLabel));
        OnPropertyChanged(nameof(UnitCostToAddLabel));
        OnPropertyChanged(nameof(AddConversionText));
    }

    public bool SelectedHasVariants => SelectedProduct?.HasVariants ?? false;
    public bool SelectedHasNoVariants => !SelectedHasVariants;

    [RelayCommand]
    public async Task AddNewSupplierQuickAsync()
    {
        // Does nothing until the view assigns the dialog delegate.
        if (ShowAddNewSupplierDialogAsync == null) return;
        
        bool added = await ShowAddNewSupplierDialogAsync();
        if (added)
        {
            // S'il a été validé, on recharge et on tente de le sélectionner s'il est unique/le dernier
            using AppDbContext db = _newContext();
            // Takes the supplier with the highest Id as the one just added, appends it to the list
            // when absent, and selects it.
            Supplier? latestSupplier = db.Suppliers.OrderByDescending(s => s.Id).FirstOrDefault();
            if (latestSupplier != null)
            {
                if (!Suppliers.Any(s => s.Id == latestSupplier.Id))
                {
                    Suppliers.Add(latestSupplier);
                }
                SelectedSupplier = latestSupplier;
            }
        }
    }

    [RelayCommand]
    public void AddLine()
    {
        ErrorMessage = string.Empty;

        if (SelectedProduct == null)
        {
            ErrorMessage = "Veuillez choisir un produit à ajouter.";
            return;
        }

        // Produit à variantes : la saisie porte sur chaque variante, pas sur le
        // produit seul — le stock est distinct par variante.
        if (SelectedProduct.HasVariants)
        {
            // Only variants with a positive quantity are ordered; the rest are ignored.
            List<VariantOrderEntry> filled = VariantEntries.Where(e => e.Quantity > 0).ToList();

            if (filled.Count == 0)
            {
                ErrorMessage = "Indiquez la quantité à commander pour au moins une variante.";
                return;
            }

            // All checks run before anything is added, so one duplicate variant rejects the whole
            // batch and no line is created.
            VariantOrderEntry? dup = filled.FirstOrDefault(e => Lines.Any(l => l.ProductId == SelectedProduct.Id && l.VariantId == e.VariantId));

            if (dup != null)
            {
                ErrorMessage = $"La variante « {dup.Label} » est déjà dans la commande. Modifiez sa quantité sur sa ligne ci-dessous.";
                return;
            }

            if (filled.Any(e => e.Cost < 0))
            {
                ErrorMessage = "Le coût unitaire HT ne peut pas être négatif.";
                return;
            }

            foreach (VariantOrderEntry entry in filled)
            {
                AddVariantLine(SelectedProduct, entry.VariantId, entry.Label, entry.Reference, entry.Quantity, entry.Cost);
            }

            // Every entry is reset, including those left at zero, so the grid is ready for the
            // next entry.
            foreach (VariantOrderEntry entry in VariantEntries)
            {
                entry.Quantity = 0;
            }

            HasUnsavedChanges = true;
            RecalculateTotals();
            return;
        }

        if (QuantityToAdd <= 0)
        {
            ErrorMessage = "La quantité commandée doit être supérieure à 0.";
            return;
        }

        // Products with a purchase unit allow 0 decimals (see QuantityToAddDecimals), so whole
        // purchase units are required.
        if (Common.Qty.ExceedsDecimals(QuantityToAdd, QuantityToAddDecimals))
        {
            ErrorMessage = Common.Qty.DecimalsError(SelectedProduct.Name, SelectedProduct.HasPurchaseUnit ? SelectedProduct.UniteAchat : SelectedProduct.UniteMesure, QuantityToAddDecimals);
            return;
        }

        if (UnitCostToAdd < 0)
        {
            ErrorMessage = "Le coût unitaire HT ne peut pas être négatif.";
            return;
        }

        // A product without variants may appear on only one line; further quantity changes are
        // made on that line.
        if (Lines.Any(l => l.ProductId == SelectedProduct.Id))
        {
            ErrorMessage = $"L'article « {SelectedProduct.Name} » est déjà présent dans la commande. Modifiez sa quantité sur sa ligne ci-dessous.";
            return;
        }

        decimal factor = SelectedProduct.HasPurchaseUnit ? SelectedProduct.FacteurConversion : 1m;

        // Entered values are in purchase units and stored in sale units: 2 cartons of 12 at 6000
        // per carton give Quantite 24 and CoutUnitaireHT 500, with the cost rounded to 4 decimals.
        OrderLineItemViewModel newLine = new()
        {
            ProductId = SelectedProduct.Id,
            ProductName = SelectedProduct.Name,
            Reference = SelectedProduct.Reference,
            CodeBarre = SelectedProduct.CodeBarre,
            UniteAchat = SelectedProduct.HasPurchaseUnit ? SelectedProduct.UniteAchat : null,
            FacteurConversion = factor,
            UniteVente = SelectedProduct.UniteMesure,
            Quantite = Common.Qty.Normalize(QuantityToAdd * factor),
            CoutUnitaireHT = factor > 1m ? Math.Round(UnitCostToAdd / factor, 4) : UnitCostToAdd,
            TauxTVA = TvaRateToAdd
        };

        newLine.Changed += OnLineChanged;

        Lines.Add(newLine);
        HasUnsavedChanges = true;

        // Only the quantity is reset; cost and VAT rate stay for the next addition.
        QuantityToAdd = 1;
        RecalculateTotals();
    }

    public string QuantityToAddLabel => SelectedProduct is { HasPurchaseUnit: true } p ? $"Quantité ({p.UniteAchat})" : "Quantité";
    public string UnitCostToAddLabel => SelectedProduct is { HasPurchaseUnit: true } p ? $"Coût HT par {p.UniteAchat}" : "Coût unitaire HT";
    /// <summary>
    /// Preview of the conversion, e.g. 2 cartons × 12 = 24 units in stock at 6000 / 12 = 500 per
    /// unit, with the unit cost rounded to 2 decimals.
    /// </summary>
    public string AddConversionText => SelectedProduct is { HasPurchaseUnit: true } p
        ? $"{QuantityToAdd} {p.UniteAchat} × {p.FacteurConversion:0.###} = {QuantityToAdd * p.FacteurConversion:0.###} {p.UniteMesure} en stock, au coût de {Common.AmountTextBox.Format(Math.Round(UnitCostToAdd / p.FacteurConversion, 2), 2)} par {p.UniteMesure}"
        : string.Empty;

    /// <summary>
    /// The conversion preview reads both the quantity and the cost, so a change to either refreshes
    /// it.
    /// </summary>
    partial void OnQuantityToAddChanged(decimal value) => OnPropertyChanged(nameof(AddConversionText));
    partial void OnUnitCostToAddChanged(decimal value) => OnPropertyChanged(nameof(AddConversionText));

    [RelayCommand]
    public void RemoveLine(OrderLineItemViewModel? line)
    {
        // The command can be invoked with a null parameter; that case is ignored.
        if (line == null)
        {
            return;
        }

        Lines.Remove(line);
        HasUnsavedChanges = true;
        RecalculateTotals();
    }

    private void RecalculateTotals()
    {
        // The order totals are sums of the totals each line computes for itself.
        TotalHT = Lines.Sum(l => l.TotalHT);
        TotalTVA = Lines.Sum(l => l.TotalTVA);
        TotalTTC = Lines.Sum(l => l.TotalTTC);
    }

    private void OnLineChanged()
    {
        HasUnsavedChanges = true;
        RecalculateTotals();
    }

    /// <summary>
    /// Enregistre la commande (création ou modification) par PurchaseOrderService ; la fenêtre se
    /// ferme avec true une fois la commande en base, sinon le motif du refus est affiché.
    /// </summary>
    [RelayCommand]
    public async Task ValidateAsync()
    {
        ErrorMessage = string.Empty;

        if (SelectedSupplier == null)
        {
            ErrorMessage = "Veuillez sélectionner un fournisseur.";
            return;
        }

        try
        {
            // With no explicit user and no session user the exception is thrown here, caught below
            // and shown as the error message.
            User user = _currentUser ?? Common.CurrentSession.CurrentUser
                ?? throw new InvalidOperationException("Aucun utilisateur connecté.");

            // The lines are sent in sale units with per-sale-unit cost; a missing order date falls
            // back to now, and blank notes are sent as null.
            await PurchaseOrderService.SaveAsync(new PurchaseOrderRequest
            {
                OrderId = _editingOrderId,
                SupplierId = SelectedSupplier.Id,
                DateCommande = DateCommande?.DateTime ?? DateTime.Now,
                DateLivraisonPrevue = DateLivraisonPrevue?.DateTime,
                Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                Lines = Lines.Select(l => new PurchaseOrderLineInput
                {
                    ProductId = l.ProductId,
                    ProductName = l.ProductName,
                    Reference = l.Reference ?? string.Empty,
                    Quantite = l.Quantite,
                    CoutUnitaireHT = l.CoutUnitaireHT,
                    TauxTVA = l.TauxTVA,
                    UniteAchat = l.UniteAchat,
                    FacteurConversion = l.FacteurConversion,
                    VariantId = l.VariantId
                }).ToList()
            }, user);

            HasUnsavedChanges = false;
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Any failure keeps the window open with the message shown, and HasUnsavedChanges
            // keeps its value.
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    public async Task CancelAsync()
    {
        // With no pending changes, or no confirmation delegate, the window closes at once with
        // false.
        if (HasUnsavedChanges && ConfirmDiscardAsync != null)
        {
            bool discard = await ConfirmDiscardAsync("Des modifications sont en cours sur cette commande.\nVoulez-vous vraiment quitter sans enregistrer ?");

            if (!discard)
            {
                return;
            }
        }

        RequestClose?.Invoke(false);
    }

    /// <summary>
    /// Ajoute une ligne de commande pour une variante précise. Coût fourni
    /// EN UNITÉ D'ACHAT : converti en unité de vente quand le produit a un
    /// facteur de conversion (cohérent avec la saisie manuelle).
    /// </summary>
    private void AddVariantLine(Product product, int variantId, string label, string? reference, decimal quantity, decimal cost)
    {
        // The cost arrives per purchase unit and is divided by the factor (6000 / 12 = 500); the
        // quantity is multiplied (2 × 12 = 24); the VAT rate falls back to 18 when the product's
        // rate is 0 or less.
        decimal factor = product.HasPurchaseUnit ? product.FacteurConversion : 1m;

        OrderLineItemViewModel line = new()
        {
            ProductId = product.Id,
            VariantId = variantId,
            ProductName = ProductVariant.DisplayName(product.Name, label),
            Reference = reference,
            UniteAchat = product.HasPurchaseUnit ? product.UniteAchat : null,
            FacteurConversion = factor,
            UniteVente = product.UniteMesure,
            Quantite = Common.Qty.Normalize(quantity * factor),
            CoutUnitaireHT = factor > 1m ? Math.Round(cost / factor, 4) : cost,
            TauxTVA = product.TauxTva > 0 ? product.TauxTva : 18m
        };

        // Subscribed like manual lines, so later edits on a variant line update the totals and the
        // changed flag.
        line.Changed += OnLineChanged;
        Lines.Add(line);
    }
}
