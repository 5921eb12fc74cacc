/*
 * Window code-behind that builds a supplier return voucher out of one or more lines. On Loaded it
 * reads non-archived suppliers and stocked products, and in contextual mode it preselects the
 * given product and that product's supplier. The user searches a product, chooses source, variant,
 * lot or serial numbers, then adds a line. Lines are kept in _lines, where a new line replaces an
 * older one with the same key, and RefreshLines rebinds the list and the total. Validation goes to
 * ValidateAsync; cancelling closes the window with false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de sortie d'un article vers un fournisseur. Mono-produit, optionnellement
/// multi-lignes : plusieurs articles peuvent partir dans un même bon, chacun avec sa
/// propre quantité, sa source et ses numéros de série.
/// </summary>
public partial class SupplierReturnWindow : Window
{
    private readonly int? _initialProductId;
    private readonly string? _initialSource;
    /// <summary>
    /// Never null: the constructor substitutes an empty array.
    /// </summary>
    private readonly IReadOnlyCollection<int> _initialSerialIds;

    /// <summary>
    /// Loaded once in InitializeAsync and filtered in memory by FilterProducts, with no further
    /// database query per keystroke.
    /// </summary>
    private List<Product> _products = new();
    private readonly List<ReturnLineRow> _lines = new();

    /// <summary>
    /// Cleared after each added line, so the add button does nothing until another product is
    /// picked.
    /// </summary>
    private Product? _selectedProduct;
    private List<ProductVariant> _variants = new();
    /// <summary>
    /// Position i here is combo entry i+1, because entry 0 of CmbLot is the FEFO choice.
    /// </summary>
    private List<ProductLot> _lots = new();
    private bool _isSaving;

    /// <summary>Mode générique : l'utilisateur choisit l'article.</summary>
    public SupplierReturnWindow() : this(null, null, null) { }

    /// <summary>
    /// Mode contextuel : l'article, la source et les numéros de série sont pré-renseignés
    /// (bouton « Retour fournisseur » de la fiche article ou de l'alerte).
    /// </summary>
    public SupplierReturnWindow(int? productId, string? source, IReadOnlyCollection<int>? serialIds)
    {
        // Must run first, since every line below references named controls.
        InitializeComponent();

        _initialProductId = productId;
        _initialSource = source;
        _initialSerialIds = serialIds ?? Array.Empty<int>();

        // Motifs métier
        CmbMotif.ItemsSource = SupplierReturnMotif.All;
        // Set before the handler is attached, so the initial selection does not run it and the
        // comment panel keeps its markup visibility.
        CmbMotif.SelectedIndex = 0;
        CmbMotif.SelectionChanged += (_, _) => PnlCommentaire.IsVisible = (CmbMotif.SelectedItem as string) == SupplierReturnMotif.Autre;

        // Fournisseur : change l'historique et le coût estimé
        CmbSupplier.SelectionChanged += async (_, _) => await OnSupplierChangedAsync();

        // Nature et variante : changent la quantité max, le budget et les numéros de série
        CmbSource.SelectionChanged += async (_, _) => await OnSourceChangedAsync();
        // A variant change reuses the source handler because both alter the available quantity.
        CmbVariant.SelectionChanged += async (_, _) => await OnSourceChangedAsync();

        // Recherche produit
        TxtSearch.TextChanged += (_, _) => FilterProducts();
        LstProducts.SelectionChanged += async (_, _) =>
        {
            // A product picked from the suggestions comes with no preset source.
            if (LstProducts.SelectedItem is Product p) await SelectProductAsync(p, null);
        };

        // Loading waits for Loaded so the database reads do not run inside the constructor.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private int? SelectedSupplierId => (CmbSupplier.SelectedItem as FilterOption)?.Id;

    /// <summary>
    /// Null for index -1 or for an index beyond the current variant list.
    /// </summary>
    private ProductVariant? SelectedVariant =>
        CmbVariant.SelectedIndex >= 0 && CmbVariant.SelectedIndex < _variants.Count
            ? _variants[CmbVariant.SelectedIndex] : null;

    /// <summary>
    /// Entry 0 (FEFO) yields null; entry 2 yields _lots[1].
    /// </summary>
    private ProductLot? SelectedLot =>
        CmbLot.SelectedIndex > 0 && CmbLot.SelectedIndex - 1 < _lots.Count
            ? _lots[CmbLot.SelectedIndex - 1] : null;

    /// <summary>Charge les lots sortables pour le produit / la variante / la source courants.</summary>
    private async Task LoadLotsAsync(AppDbContext db, Product p, string source)
    {
        // Reset before any early return so lots from a previous product never stay selectable.
        _lots = new List<ProductLot>();
        PnlLot.IsVisible = false;

        // Les lots ne concernent que les articles stock périssables, et seules des unités saines.
        if (!p.TracksLots || source != SupplierReturnSource.EnStock || p.TracksSerialNumbers)
            return;
        // A product with variants shows no lots until a variant is chosen.
        if (p.HasVariants && SelectedVariant == null) return;

        // Without variants, the variant whose lots are listed is resolved through VariantService.
        var v = SelectedVariant ?? await VariantService.ResolveAsync(db, p);
        _lots = await LotService.AvailableLotsAsync(db, v.Id);

        CmbLot.ItemsSource = new[] { "Le premier lot à expirer (FEFO)" }
            .Concat(_lots.Select(l => $"Lot {l.Numero} — {l.ExpirationDisplay} — {Common.Qty.Format(l.Quantity)} en stock"))
            .ToList();
        CmbLot.SelectedIndex = 0;
        // With zero lots the combo still holds the FEFO entry but stays hidden.
        PnlLot.IsVisible = _lots.Count > 0;
    }

    private string SelectedSource =>
        (CmbSource.SelectedItem as FilterOption)?.Id == 1 ? SupplierReturnSource.Defectueux : SupplierReturnSource.EnStock;

    private async Task InitializeAsync()
    {
        try
        {
            await using var db = new AppDbContext();

            // Read-only lists, so entities are not tracked by this short-lived context.
            var suppliers = await db.Suppliers.AsNoTracking()
                .Where(s => !s.IsArchived)
                .OrderBy(s => s.Name)
                .Select(s => new FilterOption { Id = s.Id, Label = s.Name })
                .ToListAsync();
            CmbSupplier.ItemsSource = suppliers;

            var products = await db.Products.AsNoTracking()
                .Where(p => !p.IsArchived && p.ItemType == ProductItemType.Stocke)
                .OrderBy(p => p.Name)
                .ToListAsync();
            _products = products;

            if (_initialProductId.HasValue)
            {
                var product = _products.FirstOrDefault(p => p.Id == _initialProductId.Value);
                if (product != null)
                {
                    // Null when the product's supplier is archived or absent; set before
                    // SelectProductAsync so the supplier is in place for it.
                    CmbSupplier.SelectedItem = suppliers.FirstOrDefault(s => s.Id == product.SupplierId);
                    await SelectProductAsync(product, _initialSource);
                }
            }

            // Runs even without a preselected product so the empty-state and a zero total show.
            RefreshLines();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnWindow.InitializeAsync");
            // The window stays open with the message instead of closing.
            ShowError("Chargement impossible : " + ex.Message);
        }
    }

    private void FilterProducts()
    {
        var q = (TxtSearch.Text ?? string.Empty).Trim();
        // Under two characters the suggestion list is hidden.
        if (q.Length < 2) { LstProducts.IsVisible = false; return; }

        var matches = _products
            .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || p.Reference.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || (p.CodeBarre != null && p.CodeBarre.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(8).ToList();

        LstProducts.ItemsSource = matches;
        LstProducts.IsVisible = matches.Count > 0;
    }

    private async void OnAddLineClick(object? sender, RoutedEventArgs e)
    {
        HideError();
        var p = _selectedProduct;
        if (p == null) return;
        var source = SelectedSource;

        ReturnLineRow row;
        // Serial-tracked lines take their quantity from the number of selected serials and carry
        // no variant, lot or unit cost.
        if (p.TracksSerialNumbers)
        {
            var picked = LstSerials.SelectedItems?.OfType<ReturnSerialOption>().ToList()
                         ?? new List<ReturnSerialOption>();
            if (picked.Count == 0) { ShowError("Sélectionnez au moins un numéro de série à retourner."); return; }

            row = new ReturnLineRow
            {
                Product = p, Source = source,
                Quantite = picked.Count,
                Serials = picked,
            };
        }
        else
        {
            var variant = SelectedVariant;

            if (p.HasVariants == true && variant == null)
            {
                ShowError("Choisissez la variante à retourner.");
                return;
            }

            // The ceiling depends on source and on variant: in stock with a variant at quantity 5
            // allows at most 5.
            decimal max = variant != null
                ? (source == SupplierReturnSource.EnStock ? variant.Quantity : variant.StockDefectueux)
                : (source == SupplierReturnSource.EnStock ? p.Quantity : p.StockDefectueux);

            // An empty field counts as 0 and is rejected below.
            decimal quantity = p.RoundQuantity(NumQuantite.Value ?? 0);
            if (quantity <= 0 || quantity > max)
            {
                ShowError($"Quantité invalide : {Qty.Format(max)} unité(s) disponible(s) pour la source " +
                          $"« {SupplierReturnSource.Display(source)} ».");
                return;
            }

            // Default cost is the variant's purchase price, else the product's.
            decimal cost = variant?.PrixAchat ?? p.PrixAchat;
            try
            {
                // Only variant-less lines with a supplier selected ask the service for an
                // estimate; if it throws, the error is logged and the purchase price is kept.
                if (variant == null && SelectedSupplierId is { } sId)
                {
                    await using var db = new AppDbContext();
                    cost = await SupplierReturnService.GetEstimatedUnitCostAsync(db, p, sId);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SupplierReturnWindow.OnAddLineClick");
            }

            // A lot applies to in-stock returns only; for defective stock it is ignored.
            var selLot = source == SupplierReturnSource.EnStock ? SelectedLot : null;
            // The FEFO choice (null) skips this check; an explicit lot must hold the whole
            // quantity.
            if (selLot != null && quantity > selLot.Quantity)
            {
                ShowError($"Le lot {selLot.Numero} ne contient que {Common.Qty.Format(selLot.Quantity)} unité(s).");
                return;
            }

            row = new ReturnLineRow
            {
                Product = p,
                Variant = variant,
                LotId = selLot?.Id,
                LotLabel = selLot?.Numero,
                Source = source,
                Quantite = quantity,
                UnitCost = cost,
                IsEstimated = variant != null || cost == p.PrixAchat
            };
        }

        // Même article + même variante + même source → une seule ligne, la nouvelle remplace l'ancienne.
        _lines.RemoveAll(l => l.Product.Id == p.Id && l.Variant?.Id == row.Variant?.Id
                            && l.Source == source && l.HasSerials == row.HasSerials);
        _lines.Add(row);
        RefreshLines();

        // Hides the selection panel so the next line starts from a fresh product pick.
        BrdSelection.IsVisible = false;
        _selectedProduct = null;
    }

    private void OnRemoveLineClick(object? sender, RoutedEventArgs e)
    {
        // The row travels in the button's Tag and is removed by reference.
        if ((sender as Button)?.Tag is ReturnLineRow row) { _lines.Remove(row); RefreshLines(); }
    }

    private void RefreshLines()
    {
        // A fresh list instance gives the control a new source, so added and removed rows appear.
        IcLines.ItemsSource = _lines.ToList();
        BrdNoLines.IsVisible = _lines.Count == 0;
        // Total is the sum of each line's Total, formatted by AppConfig.
        TxtTotal.Text = AppConfig.FormatAmount(_lines.Sum(l => l.Total));
    }

    private async void OnValidateClick(object? sender, RoutedEventArgs e) => await ValidateAsync();

    /// <summary>
    /// Closes with false as the dialog result.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message) { TxtError.Text = message; TxtError.IsVisible = true; }
    private void HideError() => TxtError.IsVisible = false;
}
