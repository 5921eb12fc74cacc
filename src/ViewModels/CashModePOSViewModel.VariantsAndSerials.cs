/*
 * Adds products to the cash-mode cart and closes cash mode. AddVariantToCartAsync is the single
 * entry point: it refuses an out-of-stock variant, asks for option choices through a view-supplied
 * delegate, then either hands serial-tracked products to AddProductWithSerialsToCart or merges
 * into an existing line. DuplicateWithOptionsAsync reloads a line's product and variant and
 * re-enters that same path with the line's choices preselected. All paths share CartLines and
 * SelectedCartLine and finish with RecalculateTotals. The dialog delegates are set from outside,
 * and when one is null its step is silently skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Views;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Services.Security;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CashModePOSViewModel : ViewModelBase
{
    // ==========================================
    // FERMETURE DU MODE CAISSE
    // ==========================================
    [RelayCommand]
    public async Task QuitCashModeAsync()
    {
        RegisterUserActivity();
        // Quitting is ignored while a sale is being validated or printed, so the window cannot
        // close mid-operation.
        if (_isValidating || _isPrinting) return;

        // After a successful sale, just close the window without asking.
        if (IsSaleSuccessVisible)
        {
            RequestCloseAction?.Invoke();
            return;
        }

        if (CartLines.Count > 0)
        {
            // Proposition de suspendre ou quitter
            if (ShowQuitChoicesDialogAsync != null)
            {
                // Only "hold" and "discard" close the window; any other answer keeps the cart
                // open. If no quit dialog is wired, a non-empty cart blocks closing entirely.
                string choice = await ShowQuitChoicesDialogAsync();
                if (choice == "hold")
                {
                    await HoldCartInternalAsync(null);
                    RequestCloseAction?.Invoke();
                }
                else if (choice == "discard")
                {
                    CartLines.Clear();
                    PosCartRecoveryService.ClearSnapshot(null);
                    RequestCloseAction?.Invoke();
                }
                // Tout autre choix → rester sur le mode caisse
            }
        }
        else
        {
            RequestCloseAction?.Invoke();
        }
    }

    // ==========================================
    // VARIANTES
    // ==========================================
    public Func<Product, Task<ProductVariant?>>? ShowVariantPickerAsync { get; set; }
    /// <summary>
    /// A null result from this picker means the cashier abandoned the whole add, while an empty
    /// list is a valid "no choices".
    /// </summary>
    public Func<Product, ProductVariant?, IEnumerable<int>?, Task<List<SaleOptionInput>?>>? ShowOptionsPickerAsync { get; set; }

    public async Task AddVariantToCartAsync(Product product, ProductVariant? variant, IEnumerable<int>? preselectedOptions = null)
    {
        // A variant id is kept only for products with variants, so lines of a variant-less product
        // match on the product alone even if a variant object was passed.
        int? variantId = product.HasVariants ? variant?.Id : null;

        // Rupture de stock sur la variante choisie.
        if (product.HasVariants && variant != null && product.IsStocked && variant.Quantity <= 0)
        {
            // This check applies only to stocked products with a chosen variant; a null variant
            // skips it.
            if (ShowMessageAsync != null) await ShowMessageAsync($"La variante « {variant.Libelle} » de « {product.Name} » est en rupture de stock.");
            return;
        }

        // Groupes de choix (taille / couleur / supplément…) → sélecteur simplifié mode caisse.
        List<SaleOptionInput> options = new();
        bool hasGroups = _productsWithOptions.Contains(product.Id);
        if (hasGroups && ShowOptionsPickerAsync != null)
        {
            var picked = await ShowOptionsPickerAsync(product, variant, preselectedOptions);
            // Cancelling the picker aborts before any line or total changes, returning focus to
            // the search box.
            if (picked == null) { RequestFocusSearchAction?.Invoke(); return; } // abandon complet
            options = picked;
        }
        // This key, together with product and variant, decides line identity: identical choices
        // merge into one line, and different choices create separate lines.
        string optionsKey = SaleCartLineItem.KeyOf(options);

        // Numeros de serie : selection dans un dialogue dedie.
        if (product.TracksSerialNumbers)
        {
            if (ShowSelectSerialNumbersDialogAsync != null)
            {
                // A null or empty serial selection adds nothing, and this branch returns without
                // recalculating totals or refocusing search.
                var serials = await ShowSelectSerialNumbersDialogAsync(product, variantId);
                if (serials != null && serials.Count > 0)
                    AddProductWithSerialsToCart(product, serials, variant, options, hasGroups);
            }
            return;
        }

        var existing = CartLines.FirstOrDefault(l => l.IsFor(product.Id, variantId, optionsKey) && !l.TracksSerialNumbers);
        if (existing != null)
        {
            // Example: Quantite 2 with AvailableStock 3 becomes 3; the next add would need 4 > 3
            // and shows the stock message instead. Non-stocked products have no limit.
            if (!product.IsStocked || existing.Quantite + 1 <= existing.AvailableStock)
                existing.Quantite++;
            else if (ShowMessageAsync != null)
                await ShowMessageAsync($"Stock maximal atteint pour « {existing.ProductName} » ({Common.Qty.Format(existing.AvailableStock)} disponible(s)).");
        }
        else
        {
            // New non-serial lines start at quantity 1 and become the selected line.
            var line = SaleCartLineItem.Create(product, variant, false, 1, options, hasGroups);
            AttachCartLineHandlers(line);
            CartLines.Add(line);
            SelectedCartLine = line;
        }

        RecalculateTotals();
        RequestFocusSearchAction?.Invoke();
    }

    /// <summary>Duplique un article du panier avec les memes choix (taille/couleur) :
    /// le produit et la variante sont recharges depuis la base si besoin.</summary>
    [RelayCommand]
    private async Task DuplicateWithOptionsAsync(SaleCartLineItem line)
    {
        RegisterUserActivity();
        // The command may run without a parameter, in which case it falls back to the selected
        // cart line.
        if (line == null) line = SelectedCartLine;
        if (line == null) return;

        await using var db = new AppDbContext();
        // The line's own product is reused when present; otherwise it is read from the database
        // without change tracking, since it is only read.
        var product = line.Product ?? await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId);
        if (product == null) return;
        ProductVariant? variant = null;
        if (line.VariantId != null)
        {
            int vid = line.VariantId.Value;
            variant = await db.ProductVariants.AsNoTracking().FirstOrDefaultAsync(v => v.Id == vid);
        }
        // The line's choice ids are passed as preselection, so the copy goes through the same
        // stock, option and serial checks as a fresh add.
        await AddVariantToCartAsync(product, variant, line.Options.Select(o => o.ChoiceId));
    }

    // ==========================================
    // GESTION DES VARIANTES ET NUMEROS DE SERIE
    // ==========================================
    private void AddProductWithSerialsToCart(Product product, List<SerialNumber> serials, ProductVariant? variant = null, List<SaleOptionInput>? options = null, bool hasGroups = false)
    {
        int? variantId = product.HasVariants ? variant?.Id : null;
        // Only serial-tracked lines match here, and null options produce the same key as an empty
        // list.
        var existing = CartLines.FirstOrDefault(l => l.IsFor(product.Id, variantId, SaleCartLineItem.KeyOf(options ?? new List<SaleOptionInput>())) && l.TracksSerialNumbers);

        if (existing != null)
        {
            // S'il existe deja, on ajoute les nouveaux S/N a la liste existante
            foreach (var sn in serials)
            {
                // Serials are deduplicated by Id. Example: existing {5, 7} plus selected {7, 9}
                // gives {5, 7, 9} and Quantite 3.
                if (!existing.SerialNumbers.Any(s => s.Id == sn.Id))
                {
                    existing.SerialNumbers.Add(sn);
                }
            }
            // For serial lines, quantity always equals the number of attached serial numbers.
            existing.Quantite = existing.SerialNumbers.Count;
            existing.NotifyCalculations(true);
        }
        else
        {
            var line = SaleCartLineItem.Create(product, variant, true, serials.Count, options, hasGroups);
            line.SerialNumbers = new List<SerialNumber>(serials);
            AttachCartLineHandlers(line);
            CartLines.Add(line);
            SelectedCartLine = line;
        }

        RecalculateTotals();
    }
}
