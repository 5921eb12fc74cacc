/*
 * Lets the user scrap defective stock of one product. Once the window is loaded it reads the
 * product and shows one of three inputs, chosen by the product's flags: a list of defective serial
 * numbers, a variant plus a quantity, or a plain quantity. On validation it checks the inputs,
 * asks for confirmation, builds a ScrapRequest and passes it with the logged-in user to
 * SupplierReturnService.ScrapAsync, then closes with true. _product, _variants and _isSaving are
 * shared between loading and validation, and validation does nothing until loading has set
 * _product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ScrapWindow : Window
{
    /// <summary>
    /// Id of the product to load; kept read-only for the window's lifetime.
    /// </summary>
    private readonly int _productId;
    /// <summary>
    /// Serial ids to pre-select when the list is shown; ids that are not among the product's
    /// defective serials are ignored.
    /// </summary>
    private readonly IReadOnlyCollection<int> _initialSerialIds;
    private Product? _product;
    /// <summary>
    /// Only variants with defective stock, in the same order as CmbVariant's items, so a combo
    /// index maps directly to an entry here.
    /// </summary>
    private List<ProductVariant> _variants = new();
    /// <summary>
    /// Set while ScrapAsync runs so repeated clicks cannot start a second scrap.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Uses product id 0 and no pre-selected serials.
    /// </summary>
    public ScrapWindow() : this(0, null) { }

    public ScrapWindow(int productId, IReadOnlyCollection<int>? serialIds)
    {
        InitializeComponent();
        _productId = productId;
        // A null collection becomes empty so the pre-selection filter needs no null check.
        _initialSerialIds = serialIds ?? Array.Empty<int>();
        CmbMotif.ItemsSource = ScrapMotif.All;

        // Loading starts on Loaded rather than in the constructor, so the async queries run once
        // the window is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // Read without tracking: the data is only displayed and is sent back by id, not saved
            // through this context.
            _product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == _productId);

            if (_product is null)
            {
                ShowError("Produit introuvable.");
                BtnValidate.IsEnabled = false;
                return;
            }

            TxtProduct.Text = $"{_product.Name} ({_product.Reference})";
            PnlSerials.IsVisible = _product.TracksSerialNumbers;
            PnlQuantite.IsVisible = !_product.TracksSerialNumbers;

            if (_product.TracksSerialNumbers)
            {
                // Only serials whose Statut is "Défectueux" can be scrapped, sorted by number for
                // display.
                var defective = await db.SerialNumbers.AsNoTracking()
                    .Where(s => s.ProductId == _product.Id && s.Statut == "Défectueux")
                    .OrderBy(s => s.Numero)
                    .ToListAsync();

                var options = defective.Select(s => new ReturnSerialOption
                {
                    Id = s.Id,
                    Numero = s.Numero,
                    Cost = s.CoutEffectif(_product.PrixAchat),
                    IsEstimated = s.IsCoutEstime
                }).ToList();

                LstSerials.ItemsSource = options;
                foreach (var o in options.Where(o => _initialSerialIds.Contains(o.Id)))
                    LstSerials.SelectedItems?.Add(o);

                if (options.Count == 0)
                {
                    TxtSerialsLabel.Text = "Aucun numéro de série au statut « Défectueux » pour ce produit.";
                    BtnValidate.IsEnabled = false;
                }
            }
            else if (_product.HasVariants)
            {
                // Variants with no defective stock are excluded, so every combo entry has
                // something to scrap.
                _variants = await db.ProductVariants.AsNoTracking()
                    .Where(v => v.ProductId == _product.Id && v.StockDefectueux > 0)
                    .OrderBy(v => v.SortOrder).ThenBy(v => v.Id)
                    .ToListAsync();

                PnlVariant.IsVisible = true;
                NumQuantite.FormatString = Qty.InputFormat(_product.QuantityDecimals);
                NumQuantite.Minimum = Qty.Step(_product.QuantityDecimals);
                CmbVariant.ItemsSource = _variants
                    .Select(v => v.Libelle + " — " + Qty.Format(v.StockDefectueux) + " défectueuse(s)")
                    .ToList();
                // Subscribed before SelectedIndex is set below, so selecting index 0 fills the
                // label and bounds through ShowVariantDefective.
                CmbVariant.SelectionChanged += (_, _) => ShowVariantDefective();

                if (_variants.Count == 0)
                {
                    ShowError("Ce produit n'a aucune unité défectueuse.");
                    BtnValidate.IsEnabled = false;
                }
                else
                {
                    CmbVariant.SelectedIndex = 0;
                }
            }
            else
            {
                TxtQuantiteLabel.Text = $"Quantité à mettre au rebut * (stock défectueux : {Qty.Format(_product.StockDefectueux)})";
                NumQuantite.FormatString = Qty.InputFormat(_product.QuantityDecimals);
                NumQuantite.Minimum = Qty.Step(_product.QuantityDecimals);
                // Clamping to Minimum keeps the range valid when stock is zero; with stock 5 both
                // Maximum and Value become 5, and with stock 0 both become Minimum while
                // validation is disabled.
                NumQuantite.Maximum = Math.Max(NumQuantite.Minimum, _product.StockDefectueux);
                NumQuantite.Value = Math.Max(NumQuantite.Minimum, _product.StockDefectueux);

                if (_product.StockDefectueux <= 0)
                {
                    ShowError("Ce produit n'a aucune unité défectueuse.");
                    BtnValidate.IsEnabled = false;
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ScrapWindow.LoadAsync");
            ShowError($"Chargement impossible : {ex.Message}");
        }
    }

    /// <summary>
    /// Variante sélectionnée au sein de la liste filtrée des variantes défectueuses.
    /// </summary>
    private ProductVariant? SelectedVariant =>
        CmbVariant.SelectedIndex >= 0 && CmbVariant.SelectedIndex < _variants.Count
            ? _variants[CmbVariant.SelectedIndex]
            : null;

    /// <summary>Met à jour le libellé et les bornes de quantité pour la variante défectueuse sélectionnée.</summary>
    private void ShowVariantDefective()
    {
        // Returns early with no selection, leaving the previous bounds in place.
        var v = SelectedVariant;
        if (v is null) return;
        TxtQuantiteLabel.Text = $"Quantité à mettre au rebut * (stock défectueux : {Qty.Format(v.StockDefectueux)})";
        // Same clamping as for a product without variants, applied to the selected variant's
        // defective stock.
        NumQuantite.Maximum = Math.Max(NumQuantite.Minimum, v.StockDefectueux);
        NumQuantite.Value = Math.Max(NumQuantite.Minimum, v.StockDefectueux);
    }

    private async void OnValidateClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while saving or when loading failed to find the product.
        if (_isSaving || _product is null) return;
        TxtError.IsVisible = false;

        var user = CurrentSession.CurrentUser;
        if (user is null) { ShowError("Aucun utilisateur connecté."); return; }

        var motif = CmbMotif.SelectedItem as string;
        if (motif is null)
        {
            ShowError("Le motif de la mise au rebut est obligatoire.");
            return;
        }

        var request = new ScrapRequest { ProductId = _product.Id, Motif = motif };
        if (_product.TracksSerialNumbers)
        {
            // Selected serial ids; a null SelectedItems gives an empty list, which is rejected
            // below.
            request.SerialNumberIds = LstSerials.SelectedItems?.OfType<ReturnSerialOption>()
                .Select(o => o.Id).ToList() ?? new List<int>();
            if (request.SerialNumberIds.Count == 0)
            {
                ShowError("Sélectionnez au moins un numéro de série.");
                return;
            }
        }
        else
        {
            // A null value counts as 0, and the quantity is rounded to the product's allowed
            // decimals before it is sent.
            request.Quantite = _product.RoundQuantity(NumQuantite.Value ?? 0);
            if (_product.HasVariants)
            {
                if (SelectedVariant is null) { ShowError("Choisissez la variante."); return; }
                request.VariantId = SelectedVariant.Id;
            }
        }

        // The confirmation shows the number of selected serials for serial-tracked products, and
        // otherwise the rounded quantity.
        var count = _product.TracksSerialNumbers ? request.SerialNumberIds.Count : request.Quantite;
        bool confirmed = await new ConfirmDialog(
                $"Mettre au rebut {count} unité(s) de « {_product.Name} » (motif : {motif}) ?\n\n" +
                "Cette opération est définitive.")
            .ShowDialog<bool>(this);
        if (!confirmed) return;

        // The button is disabled only after confirmation, so cancelling the dialog leaves the
        // window usable.
        _isSaving = true; BtnValidate.IsEnabled = false;
        try
        {
            await SupplierReturnService.ScrapAsync(request, user);
            // Returns true to the caller to signal that the scrap went through.
            Close(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ScrapWindow.OnValidateClick");
            ShowError($"Mise au rebut impossible : {ex.Message}");
        }
        finally
        {
            // Runs on success and on failure alike, putting the flag and the button back.
            _isSaving = false; BtnValidate.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false so the caller knows nothing was scrapped.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        // Every error goes through this shared text block; OnValidateClick hides it again at the
        // start of each attempt.
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }
}
