/*
 * Backs a stock-entry form. The constructor loads every product whose ItemType is "Stocke" and can
 * preselect a product, a variant and scanned serial numbers. The user picks a product from that
 * list or by a barcode or reference search. Any change to product, variant, quantity or price
 * recomputes a preview of the new stock level and weighted average cost. Saving validates the
 * entry, asks for lots when needed and calls StockService.EnregistrerEntreeStock. If the service
 * demands an administrator's authorization, it retries once with that administrator's id.
 * _pendingVariantId carries a variant id into the next product-change handler, which clears it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockEntryViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised with true once the entry is recorded and with false on cancel.
        /// </summary>
        public event Action<bool>? RequestClose;
        /// <summary>
        /// Detached snapshot taken once by the constructor; searches and preselection return these
        /// exact instances.
        /// </summary>
        public ObservableCollection<Product> Products { get; } = new();

        // Chargement d'un item scanné/recherché : identifie la variante dont le code-barres a servi de clé.
        private int? _pendingVariantId;

        [ObservableProperty] private Product? _selectedProduct;
        [ObservableProperty] private string _searchBarcode = string.Empty;
        [ObservableProperty] private decimal _quantity = 1;
        [ObservableProperty] private decimal _purchasePrice = 0;
        [ObservableProperty] private string _motif = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        /// <summary>
        /// Preview texts are rebuilt by UpdatePreview and are empty while no product is chosen or
        /// the quantity is not positive.
        /// </summary>
        [ObservableProperty] private string _previewPumpText = string.Empty;
        [ObservableProperty] private string _previewStockText = string.Empty;
        [ObservableProperty] private string _priceWarningText = string.Empty;

        /// <summary>Choix de la variante (articles déclinés) ; libre pour un article simple.</summary>
        public VariantSelector Variant { get; } = new();

        /// <summary>Demande d'autorisation administrateur (mot de passe) : renseignée par la vue. Renvoie
        /// l'administrateur mandaté, ou null s'il n'a pas confirmé (entrée annulée). Absent = on refuse.</summary>
        public Func<string, System.Threading.Tasks.Task<User?>>? RequestAdminAuthorizationAsync { get; set; }

        /// <summary>Précisions de l'entrée selon leur code-barres : pré-cochent la variante, et les numéros de série scannés.</summary>
        public StockEntryViewModel(Product? preselected = null, int? preselectedVariantId = null, IEnumerable<string>? serialNumbers = null)
        {
            // Set before SelectedProduct is assigned so that OnSelectedProductChanged can pass it
            // to Variant.Load.
            _pendingVariantId = preselectedVariantId;
            if (serialNumbers != null) SerialNumbersInput = string.Join(Environment.NewLine, serialNumbers);
            Variant.SelectionChanged += OnVariantChanged;
            using var db = new AppDbContext();
            var productsList = db.Products.AsNoTracking().Where(p => p.ItemType == "Stocke").OrderBy(p => p.Name).ToList();
            foreach (var p in productsList) Products.Add(p);

            if (preselected != null)
            {
                // Looks the product up by Id in the loaded list; a product that is not of type
                // "Stocke" leaves SelectedProduct null.
                SelectedProduct = Products.FirstOrDefault(p => p.Id == preselected.Id);
                // Règle absolue : un article à numéros de série entre avec exactement 1 unité par numéro.
                var serialsCount = ParseSerials(SerialNumbersInput).Count;
                // With three scanned serials on a serial-tracked product, Quantity becomes 3, so
                // the save-time count check passes.
                if ((SelectedProduct?.TracksSerialNumbers ?? false) && serialsCount > 0)
                    Quantity = serialsCount;
            }
            // Clears the id even when no product change consumed it, so a later selection does not
            // reuse it.
            _pendingVariantId = null;
        }

        /// <summary>Numéros de série saisis (un par ligne).</summary>
        [ObservableProperty] private string _serialNumbersInput = string.Empty;

        /// <summary>
        /// With no product selected, it falls back to 0 decimals.
        /// </summary>
        public int QuantityDecimals => SelectedProduct?.QuantityDecimals ?? 0;
        public string QuantityFormat => Qty.InputFormat(QuantityDecimals);
        public decimal QuantityMinimum => Qty.Step(QuantityDecimals);

        /// <summary>Article suivi par numéros de série.</summary>
        public bool NeedsSerialNumbers => SelectedProduct?.TracksSerialNumbers ?? false;
        /// <summary>Indique le nombre attendu et le nombre de numéros déjà saisis.</summary>
        public string SerialNumbersHint => $"{Qty.Format(Quantity)} numéro(s) attendu(s), un par ligne — {ParseSerials(SerialNumbersInput).Count} saisi(s).";
        /// <summary>Demande des lots (lot + péremption) pour un article suivi par lots.</summary>
        public Func<Product, ProductVariant?, decimal, Task<List<Mon_Gestionnaire_Pro.Services.Catalog.LotPick>?>>? AskLotsAsync { get; set; }
        /// <summary>
        /// Splits on CR and LF, trims and drops blank lines, so "A\r\n B \r\n\r\n" gives ["A",
        /// "B"]; duplicates are kept and counted.
        /// </summary>
        private static List<string> ParseSerials(string text)
            => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>
        /// The three quantity properties are computed from SelectedProduct, so the view is told to
        /// re-read them here.
        /// </summary>
        partial void OnSelectedProductChanged(Product? value)
        {
            OnPropertyChanged(nameof(QuantityDecimals));
            OnPropertyChanged(nameof(QuantityFormat));
            OnPropertyChanged(nameof(QuantityMinimum));
            if (value != null)
                PurchasePrice = value.PrixAchat > 0 ? value.PrixAchat : 0;
            // Variant.Load receives any pending variant id from the constructor or a barcode
            // search, and the id is cleared right after.
            Variant.Load(value, _pendingVariantId);
            _pendingVariantId = null;
            OnPropertyChanged(nameof(NeedsSerialNumbers));
            UpdatePreview();
        }

        partial void OnQuantityChanged(decimal value)
        {
            // The hint shows the expected serial count, which follows Quantity.
            OnPropertyChanged(nameof(SerialNumbersHint));
            UpdatePreview();
        }

        partial void OnPurchasePriceChanged(decimal value) => UpdatePreview();
        partial void OnSerialNumbersInputChanged(string value) => OnPropertyChanged(nameof(SerialNumbersHint));

        /// <summary>
        /// Picking a variant overwrites any typed purchase price with that variant's price, or 0
        /// when it has none.
        /// </summary>
        private void OnVariantChanged()
        {
            var v = Variant.SelectedVariant;
            if (v != null && SelectedProduct != null)
                PurchasePrice = v.PrixAchat > 0 ? v.PrixAchat : 0;
            UpdatePreview();
        }

        [RelayCommand]
        private void SearchByBarcode()
        {
            if (string.IsNullOrWhiteSpace(SearchBarcode)) return;
            var code = SearchBarcode.Trim();
            // Code-barres de variante : sélectionne l'article parent et pré-coche la variante.
            using (var db = new AppDbContext())
            {
                // The async lookup is waited on synchronously, since this command is not async.
                var m = Mon_Gestionnaire_Pro.Services.Catalog.VariantService.FindByCodeAsync(db, code).GetAwaiter().GetResult();
                // A variant barcode counts only when its product has variants and is in the loaded
                // list.
                var variantProduct = m?.Product.HasVariants == true ? Products.FirstOrDefault(p => p.Id == m.Product.Id) : null;
                if (variantProduct != null)
                {
                    _pendingVariantId = m!.Variant.Id;
                    // Assigning the same instance again would not raise OnSelectedProductChanged,
                    // so the variant selector is reloaded here.
                    if (ReferenceEquals(SelectedProduct, variantProduct))
                    {
                        Variant.Load(variantProduct, _pendingVariantId);
                        _pendingVariantId = null;
                    }
                    else
                        SelectedProduct = variantProduct;   // OnSelectedProductChanged consomme _pendingVariantId
                    SearchBarcode = string.Empty;
                    ErrorMessage = string.Empty;
                    return;
                }
            }
            // Fallback match on the product barcode or reference, ignoring case; the first match
            // in name order wins.
            var p = Products.FirstOrDefault(x =>
                string.Equals(x.CodeBarre, code, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Reference, code, StringComparison.OrdinalIgnoreCase));
            if (p != null) { SelectedProduct = p; SearchBarcode = string.Empty; }
            else
            {
                // The code is left in the search box so it can be corrected.
                ErrorMessage = $"Aucun article trouvé pour le code « {code} ».";
            }
        }

        private void UpdatePreview()
        {
            PriceWarningText = string.Empty;
            if (SelectedProduct == null || Quantity <= 0) { PreviewPumpText = string.Empty; PreviewStockText = string.Empty; return; }

            var v = Variant.SelectedVariant;
            if (SelectedProduct.HasVariants && v == null)
            {
                PreviewPumpText = string.Empty;
                PreviewStockText = "Choisissez la variante.";
                return;
            }

            // Stock and unit cost come from the selected variant when there is one, otherwise from
            // the product as loaded.
            var background = v?.Quantity ?? SelectedProduct.Quantity;
            var costPu = v?.PrixAchat ?? SelectedProduct.PrixAchat;

            decimal previewCost;
            // With no stock on hand, the new average is just the entry price.
            if (background <= 0)
            {
                previewCost = PurchasePrice;
            }
            else
            {
                var valeurAncienStock = background * costPu;
                var valeurEntree = Quantity * PurchasePrice;
                // Weighted average: 10 units at 1000 plus 5 at 1600 gives (10000 + 8000) / 15 =
                // 1200.
                previewCost = (valeurAncienStock + valeurEntree) / (background + Quantity);
            }

            var afterQty = background + Quantity;
            PreviewStockText = $"Stock : {Qty.Format(background)} → {Qty.Format(afterQty)} unité(s)";
            // N0 rounds both costs to whole numbers for display only.
            PreviewPumpText = $"PUMP (Coût d'achat moyen) : {costPu:N0} → {previewCost:N0} {AppConfig.Currency}";

            // Alerte non bloquante sur un prix d'achat anormal : affichée ici, vérifiée à l'enregistrement.
            if (PurchasePrice > 0)
            {
                var anomaly = StockService.EntryPriceAnomaly(SelectedProduct, v, PurchasePrice);
                if (anomaly != null)
                {
                    // Only the wording depends on the role; whether authorization is required is
                    // decided when the service records the entry.
                    var isAdmin = CurrentSession.CurrentUser?.IsAdmin ?? false;
                    PriceWarningText = anomaly + (isAdmin
                        ? " Vérifiez le prix avant d'enregistrer."
                        : " L'entrée demandera l'autorisation d'un administrateur.");
                }
            }
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            ErrorMessage = string.Empty;
            var user = CurrentSession.CurrentUser;
            // Checks run in order and the first failure sets ErrorMessage and stops the save.
            if (user == null || !user.CanEnterStock) { ErrorMessage = "Action non autorisée : votre rôle ne vous permet pas d'enregistrer des entrées de stock."; return; }
            if (SelectedProduct == null) { ErrorMessage = "Veuillez choisir un produit."; return; }

            var variantError = Variant.Validate(SelectedProduct);
            if (variantError != null) { ErrorMessage = variantError; return; }

            if (Quantity <= 0) { ErrorMessage = "La quantité doit être supérieure à zéro."; return; }
            if (Qty.ExceedsDecimals(Quantity, QuantityDecimals))
            { ErrorMessage = Qty.DecimalsError(SelectedProduct.Name, SelectedProduct.UniteMesure, QuantityDecimals); return; }
            if (PurchasePrice <= 0) { ErrorMessage = "Le prix d'achat doit être supérieur à zéro. Pour un article retrouvé ou offert, utilisez « Ajuster le stock »."; return; }

            var serials = ParseSerials(SerialNumbersInput);
            // Quantity is decimal, so a fractional quantity can never equal a serial count.
            if (SelectedProduct.TracksSerialNumbers && serials.Count != Quantity)
            { ErrorMessage = $"« {SelectedProduct.Name} » est suivi par numéro de série : saisissez exactement {Qty.Format(Quantity)} numéro(s), un par ligne ({serials.Count} saisi(s))."; return; }

            List<Mon_Gestionnaire_Pro.Services.Catalog.LotPick>? lots = null;
            if (SelectedProduct.TracksLots)
            {
                // Without a lot dialog, a lot-tracked product cannot be saved.
                if (AskLotsAsync == null) { ErrorMessage = $"« {SelectedProduct.Name} » est suivi par lots : indiquez le lot et la date de péremption."; return; }
                lots = await AskLotsAsync(SelectedProduct, Variant.SelectedVariant, Quantity);
                // A null result means the lot dialog was dismissed; the save stops without a
                // message.
                if (lots == null) return;
            }

            int? authorizerId = null;
            // At most two attempts: the first without an authorizer, and a retry after an
            // administrator confirms.
            while (true)
            {
                try
                {
                    // An empty or blank Motif is replaced by a default reason; serials are passed
                    // only for serial-tracked products.
                    StockService.EnregistrerEntreeStock(SelectedProduct.Id, Quantity, PurchasePrice, string.IsNullOrWhiteSpace(Motif) ? "Entrée de stock manuelle" : Motif, null, user.Id, Variant.SelectedId, lots,
                        SelectedProduct.TracksSerialNumbers ? serials : null, authorizerId);
                    RequestClose?.Invoke(true);
                    return;
                }
                catch (Mon_Gestionnaire_Pro.Services.StockAdjustmentAuthorizationRequiredException ex) when (authorizerId == null && RequestAdminAuthorizationAsync != null)
                {
                    var admin = await RequestAdminAuthorizationAsync(ex.Message);
                    if (admin == null)
                    {
                        // The refusal is logged before the error is shown, and nothing is
                        // recorded.
                        Mon_Gestionnaire_Pro.Services.StockAdjustmentService.LogAuthorizationRefused(user, SelectedProduct.Name, ex.Message);
                        ErrorMessage = ex.Message + " Autorisation non accordée : entrée non enregistrée.";
                        return;
                    }
                    // The loop then retries the same entry with this administrator's id.
                    authorizerId = admin.Id;
                }
                catch (Exception ex) { ErrorMessage = "Erreur : " + ex.Message; return; }
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Signals that the entry was closed without saving.
            RequestClose?.Invoke(false);
        }


    }
}
