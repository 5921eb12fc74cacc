using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Dialog « Ajustement de stock »: explicit add/remove with a reason, and for serial
/// products a per-number workflow.
/// </summary>
public partial class StockAdjustmentViewModel : ViewModelBase
{
    private readonly Func<AppDbContext> _newContext;
    private readonly User? _currentUser;
    private int? _pendingVariantId;

    [ObservableProperty] private Product? _selectedProduct;
    [ObservableProperty] private int _directionIndex; // 0 = retirer, 1 = ajouter

    /// <summary>Step/decimals of the entered quantity.</summary>
    public int QuantityDecimals => SelectedProduct?.QuantityDecimals ?? 0;

    public string QuantityFormat => Qty.InputFormat(QuantityDecimals);

    /// <summary>Smallest quantity one add/remove moves.</summary>
    public decimal QuantityMinimum => Qty.Step(QuantityDecimals);

    public string[] DirectionOptions { get; } =
    [
        "Retirer du stock",
        "Ajouter au stock"
    ];

    /// <summary>
    /// Index 1 matches "Ajouter au stock" in DirectionOptions; the order of that array must stay in
    /// step with this test.
    /// </summary>
    public bool Ajouter => DirectionIndex == 1;

    public bool HasProduct => SelectedProduct != null;
    public bool ShowQuantity => HasProduct && !IsSerialProduct;

    [ObservableProperty] private string _productSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<Product> _productResults = [];
    public VariantSelector Variant { get; } = new();
    [ObservableProperty] private decimal _quantite = 1;
    [ObservableProperty] private ObservableCollection<string> _motifs = new(StockAdjustmentMotif.Retrait);
    [ObservableProperty] private string _selectedMotif = "Perte";
    [ObservableProperty] private string _commentaire = string.Empty;
    [ObservableProperty] private ObservableCollection<AdjustmentSerialOption> _serials = [];
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _productInfo = "Recherchez un produit par son nom, sa référence ou son code-barres.";
    [ObservableProperty] private string _valeurDisplay = "0 FCFA";
    [ObservableProperty] private string _stockApresDisplay = "—";
    [ObservableProperty] private string _authorizationHint = string.Empty;
    [ObservableProperty] private string _serialHint = string.Empty;
    [ObservableProperty] private bool _isSerialProduct;
    [ObservableProperty] private bool _hasNoSerialChoice;
    [ObservableProperty] private bool _isSaving;

    /// <summary>Asks the caller for an administrator's authorization.</summary>
    public Func<string, Task<User?>>? RequestAdminAuthorizationAsync { get; set; }

    // ---- Lot choice on a lot-tracked (perishable) product --------------------------

    /// <summary>
    /// The lot to consume on a removal: automatic (first lot to expire, FEFO) or a
    /// specific lot.
    /// </summary>
    [ObservableProperty] private ObservableCollection<FilterOption> _lotChoices = [];
    [ObservableProperty] private FilterOption? _selectedLotChoice;

    /// <summary>Raises the caller's lot picker for a product, variant and quantity.</summary>
    public Func<Product, ProductVariant, decimal, Task<List<LotPick>>>? AskLotsAsync { get; set; }

    /// <summary>True on a removal of a lot product with at least one lot to choose from.</summary>
    public bool ShowLotChoice =>
        SelectedProduct is { TracksLots: true } && !Ajouter && LotChoices.Count > 1;

    /// <summary>True on an addition of a lot product.</summary>
    public bool ShowLotHint => SelectedProduct is { TracksLots: true } && Ajouter;

    private void LoadLotChoices()
    {
        // The automatic (FEFO) entry is always first, so LotChoices[0] below always exists and is
        // the default.
        var choices = new List<FilterOption> { new() { Id = null, Label = "Automatique : le premier lot à expirer (FEFO)" } };
        if (SelectedProduct is { TracksLots: true } product)
        {
            // No lot is listed until a variable product has a chosen variant, leaving only the
            // automatic entry and hiding the picker.
            if (product.HasVariants && Variant.SelectedId == null)
            {
                // A lot product with several variants waits for its real variant choice.
            }
            else
            {
                using var db = _newContext();
                // A product without variants still has a resolved variant, which carries its lots.
                var variant = Variant.SelectedVariant ?? VariantService.Resolve(db, product, null);
                foreach (var lot in LotService.AvailableLotsAsync(db, variant.Id).GetAwaiter().GetResult())
                    choices.Add(new FilterOption
                    {
                        Id = lot.Id,
                        Label = $"Lot {lot.Numero} — {lot.ExpirationDisplay} — {Qty.Format(lot.Quantity)} en stock"
                    });
            }
        }
        // The collection is replaced rather than cleared, so the ShowLotChoice and ShowLotHint
        // notifications must follow, since they read LotChoices.Count and are not generated
        // properties.
        LotChoices = new ObservableCollection<FilterOption>(choices);
        SelectedLotChoice = LotChoices[0];
        OnPropertyChanged(nameof(ShowLotChoice));
        OnPropertyChanged(nameof(ShowLotHint));
    }

    /// <summary>
    /// Raised to close the dialog (false on cancel).
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// A user given to the constructor takes precedence over the session user.
    /// </summary>
    private User? CurrentUser => _currentUser ?? CurrentSession.CurrentUser;

    /// <param name="productId">
    /// When given, the dialog opens already pointed at this product: the search list holds
    /// only this row and the product is selected.
    /// </param>
    /// <param name="variantId">
    /// The variant to pre-select with <paramref name="productId"/>.
    /// </param>
    public StockAdjustmentViewModel(int? productId = null, Func<AppDbContext>? contextFactory = null, User? currentUser = null, int? variantId = null)
    {
        // Each operation opens and disposes its own context from this factory; none is kept across
        // calls.
        _newContext = contextFactory ?? (() => new AppDbContext());
        _currentUser = currentUser;
        _pendingVariantId = variantId;
        // Stock view: show the selected variant's quantity, price and tracking (any
        // variable product).
        Variant.SelectionChanged += () =>
        {
            UpdateProductInfo();
            LoadSerials();
            LoadLotChoices();
            Recalculate();
        };
        if (productId.HasValue)
        {
            using var db = _newContext();
            // An unknown id leaves the dialog empty with the default search prompt.
            var prefilled = db.Products.AsNoTracking().FirstOrDefault(p => p.Id == productId.Value);
            if (prefilled != null)
            {
                ProductResults = [prefilled];
                SelectedProduct = prefilled;
            }
        }
    }

    private void UpdateProductInfo()
    {
        var p = SelectedProduct;
        var variant = Variant.SelectedVariant;
        // A variable product without a chosen variant shows the total stock of all variants and
        // asks for a choice.
        ProductInfo = p == null
            ? "Recherchez un produit par son nom, sa référence ou son code-barres."
            : p.HasVariants && variant == null
                ? $"{p.Name} — choisissez la variante à ajuster (stock total : {Qty.Format(p.Quantity)})."
                : variant != null
                    ? $"{variant.FullName(p)} ({variant.Reference}) — stock actuel : {Qty.Format(variant.Quantity)}, PUMP : {AppConfig.FormatAmount(Math.Round(variant.PrixAchat, 0))}"
                    : $"{p.Name} ({p.Reference}) — stock actuel : {Qty.Format(p.Quantity)}, PUMP : {AppConfig.FormatAmount(Math.Round(p.PrixAchat, 0))}";
    }

    // ---- Product search ------------------------------------------------------------

    partial void OnProductSearchChanged(string value) => SearchProducts();

    private void SearchProducts()
    {
        var term = ProductSearch.Trim().ToLower();
        // An empty or blank search leaves the current list, so a dialog opened on a given product
        // keeps its single row.
        if (term.Length == 0)
            return; // keep the pre-filled list
        try
        {
            using var db = _newContext();
            var products = db.Products.AsNoTracking().Where(p => p.ItemType == "Stocke");
            var exact = products.FirstOrDefault(p =>
                (p.CodeBarre != null && p.CodeBarre.ToLower() == term) || p.Reference.ToLower() == term);

            // A specific variant's code also works (scan a size barcode → that variant).
            var variantMatch = exact == null ? VariantService.FindByCodeAsync(db, term, false).GetAwaiter().GetResult() : null;
            // Only a variable, stocked product is jumped to directly; a variant code from a
            // product without variants falls through to the plain text search.
            if (variantMatch is { Product.HasVariants: true, Product.ItemType: "Stocke" })
            {
                // Set before SelectedProduct so that OnSelectedProductChanged hands it to
                // Variant.Load, which then pre-selects the scanned variant.
                _pendingVariantId = variantMatch.Variant.Id;
                // Re-read through the stocked-products query so the selected row is the same
                // no-tracking entity type as the search results.
                var only = products.First(p => p.Id == variantMatch.Product.Id);
                ProductResults = [only];
                SelectedProduct = only;
                return;
            }

            var results = products
                .Where(p => p.Name.ToLower().Contains(term)
                            || p.Reference.ToLower().Contains(term)
                            || (p.CodeBarre != null && p.CodeBarre.ToLower().Contains(term)))
                .OrderBy(p => p.Name)
                .Take(30)
                .ToList();
            ProductResults = new ObservableCollection<Product>(results);
            if (exact != null)
                SelectedProduct = results.FirstOrDefault(p => p.Id == exact.Id) ?? exact;
            else if (results.Count == 1)
                SelectedProduct = results[0];
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "StockAdjustmentViewModel.SearchProducts");
            ErrorMessage = "Recherche impossible : " + ex.Message;
        }
    }

    // ---- Direction / motif / serials -----------------------------------------------

    partial void OnSelectedProductChanged(Product? value)
    {
        OnPropertyChanged(nameof(HasProduct));
        // IsSerialProduct must be set before RefreshMotifs and LoadSerials, which both branch on
        // it.
        IsSerialProduct = value?.TracksSerialNumbers == true;
        OnPropertyChanged(nameof(ShowQuantity));
        OnPropertyChanged(nameof(QuantityDecimals)); // step/decimals of the quantity input
        OnPropertyChanged(nameof(QuantityFormat));
        OnPropertyChanged(nameof(QuantityMinimum));
        // The pending variant is consumed once here and then cleared, so a later product change
        // starts with no variant forced.
        Variant.Load(value, _pendingVariantId, false, _newContext); // variant to adjust; serials/quantity follow it
        _pendingVariantId = null;
        LoadLotChoices();
        UpdateProductInfo();
        // Resetting the quantity runs Recalculate through OnQuantiteChanged; the explicit call
        // below still covers the case where Quantite was already 1.
        Quantite = 1;
        RefreshMotifs();
        LoadSerials();
        Recalculate();
    }

    partial void OnDirectionIndexChanged(int value)
    {
        // Ajouter is computed from DirectionIndex, so it must be raised by hand before motifs and
        // serials reread it.
        OnPropertyChanged(nameof(Ajouter));
        RefreshMotifs();
        LoadSerials();
        // Lot choices are rebuilt because the picker shows only on removal and the hint only on
        // addition.
        LoadLotChoices(); // lot record on the addition; lot choice on the removal
        Recalculate();
    }

    partial void OnQuantiteChanged(decimal value) => Recalculate();

    private void RefreshMotifs()
    {
        // A serial goods returning ("Retrouvé") is the only add a serial product allows
        // (Manquant → En stock conservation); free quantities keep the generic motifs.
        var source = Ajouter
            ? IsSerialProduct ? new[] { "Retrouvé" } : StockAdjustmentMotif.Ajout
            : IsSerialProduct
                ? ["Perte", "Casse", "Vol"]
                : StockAdjustmentMotif.Retrait;
        Motifs = new ObservableCollection<string>(source);
        SelectedMotif = source[0];
    }

    private void LoadSerials()
    {
        // Cleared first so that every early return leaves no stale numbers from the previous
        // product, variant or direction.
        Serials = [];
        HasNoSerialChoice = false;
        var product = SelectedProduct;
        // A serial product with several variants needs the real variant first.
        if (product?.TracksSerialNumbers != true ||
            (product.HasVariants && Variant.SelectedId == null))
            return;

        var variantId = Variant.SelectedId; // null on a monovariant product
        // Adding back a serial unit only restores a « Manquant » number; removing only takes « En
        // stock » numbers.
        var wanted = Ajouter
            ? "Manquant"  // the « Retrouvé » conservation path
            : "En stock"; // a retrait can only consume stocked units
        using var db = _newContext();
        var options = db.SerialNumbers
            .AsNoTracking()
            .Where(s => s.ProductId == product.Id
                        && (variantId == null || s.VariantId == variantId)
                        && s.Statut == wanted)
            .OrderBy(s => s.Numero)
            .Select(s => new AdjustmentSerialOption { Id = s.Id, Numero = s.Numero, Statut = s.Statut })
            .ToList();
        foreach (var option in options)
            option.SelectionChanged = Recalculate; // tick toggle → effective quantity + cost
        Serials = new ObservableCollection<AdjustmentSerialOption>(options);
        // Drives the empty-state message when no number has the wanted status.
        HasNoSerialChoice = options.Count == 0;
        SerialHint = Ajouter
            ? options.Count == 0
                ? "Aucun numéro « Manquant » pour ce produit : les nouveaux numéros entrent par une réception."
                : "Cochez les numéros « Manquant » retrouvés : ils repassent « En stock »."
            : options.Count == 0
                ? "Aucun numéro « En stock » pour ce produit."
                : "Cochez les numéros concernés : Casse les met au rebut, Perte ou Vol les marque « Manquant ».";
    }

    /// <summary>The quantity the adjustment will move: ticked serials or the free quantity.</summary>
    private decimal EffectiveQuantity =>
        IsSerialProduct ? Serials.Count(s => s.IsSelected) : Math.Max(0, Quantite);

    private void Recalculate()
    {
        // Without a product every display goes back to its initial placeholder.
        if (SelectedProduct == null)
        {
            ValeurDisplay = "0 FCFA";
            StockApresDisplay = "—";
            AuthorizationHint = string.Empty;
            return;
        }
        var quantite = EffectiveQuantity;
        var variant = Variant.SelectedVariant; // PUMP of the variant when one is chosen
        // Value is the moved quantity times the purchase price (PUMP), rounded to whole units;
        // e.g. 3 × 1 250.4 gives 3 751.
        var valeur = Math.Round(quantite * (variant?.PrixAchat ?? SelectedProduct.PrixAchat), 0);
        ValeurDisplay = AppConfig.FormatAmount(valeur);
        // Stock after the move uses the chosen variant's quantity when there is one, else the
        // product total; e.g. 5 in stock minus 7 gives -2, shown as "-2 (impossible)" rather than
        // through the product's own formatter.
        var stockApres = (variant?.Quantity ?? SelectedProduct.Quantity) + (Ajouter ? quantite : -quantite);
        StockApresDisplay = stockApres < 0
            ? Qty.Format(stockApres) + " (impossible)"
            : SelectedProduct.FormatQuantity(stockApres);
        var user = CurrentUser;
        // No hint when there is no user or nothing is moved, so an empty tick list or a zero
        // quantity never asks for authorization.
        AuthorizationHint = user != null && quantite > 0 &&
            StockAdjustmentService.RequiresAuthorization(user, Ajouter, valeur)
                ? StockAdjustmentService.AuthorizationReason(Ajouter, valeur)
                : string.Empty;
    }

    // ---- Commands ------------------------------------------------------------------

    /// <summary>
    /// Applies the adjustment. When the service asks for an administrator's approval, the
    /// caller's authorization prompt is raised and the adjustment is retried with the approver.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ErrorMessage = string.Empty;
        var product = SelectedProduct;
        var user = CurrentUser;
        if (product == null) { ErrorMessage = "Choisissez un produit."; return; }
        if (user == null) { ErrorMessage = "Aucun utilisateur connecté."; return; }
        if (Variant.Validate(product) is { } variantError) { ErrorMessage = variantError; return; }
        var quantite = EffectiveQuantity;
        if (quantite <= 0)
        {
            ErrorMessage = IsSerialProduct ? "Cochez au moins un numéro de série." : "La quantité doit être supérieure à 0.";
            return;
        }
        var request = new StockAdjustmentRequest
        {
            ProductId = product.Id,
            Ajouter = Ajouter,
            Quantite = quantite,
            Motif = SelectedMotif,
            Commentaire = Commentaire,
            VariantId = Variant.SelectedId,
            SerialNumberIds = Serials.Where(s => s.IsSelected).Select(s => s.Id).ToList()
        };
        if (product.TracksLots)
        {
            if (Ajouter)
            {
                // An addition enters a lot: the caller's lot picker gives its number and expiry.
                if (AskLotsAsync == null) return;
                ProductVariant variant;
                using (var db = _newContext())
                    variant = Variant.SelectedVariant ?? VariantService.Resolve(db, product, null);
                var lots = await AskLotsAsync(product, variant, quantite);
                if (lots == null || lots.Count == 0) return;
                request.Lots = lots;
            }
            else if (SelectedLotChoice?.Id is int lotId)
                request.Lots = new List<LotPick> { LotPick.Existing(lotId, quantite) };
        }

        IsSaving = true;
        try
        {
            while (true)
            {
                try
                {
                    await StockAdjustmentService.AdjustAsync(request, user);
                    RequestClose?.Invoke(true);
                    return;
                }
                catch (StockAdjustmentAuthorizationRequiredException ex) when (request.AutoriseParUserId == null)
                {
                    var approver = RequestAdminAuthorizationAsync == null ? null : await RequestAdminAuthorizationAsync(ex.Message);
                    if (approver == null)
                    {
                        StockAdjustmentService.LogAuthorizationRefused(user, product.Name, ex.Message);
                        ErrorMessage = ex.Message;
                        return;
                    }
                    request.AutoriseParUserId = approver.Id;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
