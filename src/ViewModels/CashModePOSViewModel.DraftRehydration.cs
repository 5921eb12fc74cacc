/*
 * Rebuilds the till's cart from a saved draft sale so that sale can be resumed. The single method
 * resets the cart, the selection and the payment entry. It then reads each draft line's product,
 * variant, options and serial number from the database, merging serial-tracked lines with the same
 * product, variant and option key into one cart item whose quantity equals its serial count.
 * Afterwards it sets the global discount, restores the customer, selects the last line and
 * recomputes totals. Only then does it warn about serial numbers that were dropped.
 */
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Mode caisse — écran unique tactile pour PDG/gérant/vendeur.
/// </summary>
public partial class CashModePOSViewModel : ViewModelBase
{
    /// <summary>
    /// Rétablit le panier d'une facture brouillon (<see cref="ResumeDraftPending"/>) : remet
    /// chaque ligne en <see cref="SaleCartLineItem"/> avec ses options (<c>SelectedOptions</c>,
    /// indispensable pour que signature/translation soient identiques au moment de la
    /// finalisation) et ses numéros de série, restaure le client et la remise puis
    /// lance un recalcul. Les numéros de série qui ne sont plus en stock sont retirés
    /// du panier et signalés.
    /// </summary>
    private async Task RehydrateCartFromDraftAsync(Sale resumed, AppDbContext? existingDb)
    {
        // Records which draft this cart now belongs to before the old cart is wiped.
        _resumedDraftSaleId = resumed.Id;
        // The cart is rebuilt from scratch, so stale lines and their selection are cleared first.
        CartLines.Clear();
        SelectedCartLine = null;
        // Une éventuelle note d'encaissement d'une reprise précédente ne porterait pas sur
        // ce nouveau panier : on repart d'une note vierge.
        IsSplitPayment = false;
        SplitPaymentLines.Clear();
        MontantRecu = 0;
        TransactionReference = string.Empty;
        // A context passed in by the caller is borrowed and left open; one created here is owned
        // and disposed in the finally block.
        var db = existingDb ?? new AppDbContext();
        // Collects the serial numbers, or "#id" when the row is gone, that could not be restored.
        var dropped = new List<string>();
        bool anyItemHadDiscount = false;
        // When the sale itself carries a positive Remise, per-line remises are never copied onto
        // items; the sale amount, less the promotions applied again, is restored as the global
        // discount instead.
        bool preResumedHasLineDiscounts = resumed.Remise > 0;
        try
        {
            foreach (var line in resumed.Lines)
            {
                // Product or variant may be missing, so both stay nullable; a missing product
                // yields no serial tracking and no option groups.
                var product = await db.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == line.ProductId);
                var variant = line.VariantId.HasValue
                    ? await db.ProductVariants.AsNoTracking()
                        .FirstOrDefaultAsync(v => v.Id == line.VariantId.Value)
                    : null;
                // Only options with a choice id are kept, which is what makes the non-null
                // assertion below hold; SortOrder keeps their saved order.
                var optionEntities = await db.SaleLineOptions.AsNoTracking()
                    .Where(o => o.SaleLineId == line.Id && o.OptionChoiceId != null)
                    .OrderBy(o => o.SortOrder)
                    .ToListAsync();
                var options = optionEntities.Select(o => new SaleOptionInput
                {
                    ChoiceId = o.OptionChoiceId!.Value,
                    GroupName = o.GroupName,
                    ChoiceName = o.ChoiceName,
                    Supplement = o.Supplement
                }).ToList();
                // Looked up in the view model's set of product ids that have option groups.
                bool hasOptionGroups = product != null && _productsWithOptions.Contains(product.Id);

                if (line.SerialNumberId != null)
                {
                    var sn = await db.SerialNumbers.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == line.SerialNumberId);
                    // A serial that no longer exists or is not "En stock" drops the whole draft
                    // line, so it never reaches the cart.
                    if (sn == null || sn.Statut != "En stock")
                    {
                        dropped.Add(sn?.Numero ?? $"#{line.SerialNumberId}");
                        continue;
                    }
                    // Two draft lines merge only when product, variant and option key all match,
                    // so the same product with different options stays on separate cart lines.
                    var key = SaleCartLineItem.KeyOf(options);
                    var existing = CartLines.FirstOrDefault(sl =>
                        sl.ProductId == line.ProductId
                        && sl.VariantId == line.VariantId
                        && sl.TracksSerialNumbers
                        && SaleCartLineItem.KeyOf(sl.Options) == key);
                    if (existing != null)
                    {
                        // A serial already on the item is ignored, so a duplicated draft line
                        // neither adds quantity nor adds its remise twice.
                        if (!existing.SerialNumbers.Any(s2 => s2.Id == sn.Id))
                        {
                            existing.SerialNumbers.Add(sn);
                            // For serial items quantity tracks the serial list: serials A and B on
                            // one item give Quantite 2.
                            existing.Quantite = existing.SerialNumbers.Count;
                            if (!preResumedHasLineDiscounts && line.Remise > 0)
                            {
                                existing.RemiseType = DiscountTypes[1];
                                // Merged serial lines add up their remises, e.g. 5 and 3 give 8 in
                                // the type at index 1 of DiscountTypes.
                                existing.RemiseValue += line.Remise;
                                anyItemHadDiscount = true;
                            }
                        }
                    }
                    else
                    {
                        // Each serial-tracked cart item starts at quantity 1 with its first
                        // serial.
                        var item = new SaleCartLineItem
                        {
                            ProductId = line.ProductId,
                            Product = product,
                            VariantId = line.VariantId,
                            VariantStock = product is { HasVariants: true } && variant != null
                                ? variant.Quantity : null,
                            ProductName = line.EffectiveProductName,
                            Reference = line.EffectiveReference,
                            PrixUnitaire = line.PrixUnitaire,
                            Quantite = 1,
                            TracksSerialNumbers = true,
                            SerialNumbers = new List<SerialNumber> { sn },
                            CoutAchatUnitaire = line.CoutUnitaire,
                            TauxTva = line.TauxTva,
                            Options = options,
                            HasOptionGroups = hasOptionGroups
                        };
                        if (!preResumedHasLineDiscounts && line.Remise > 0)
                        {
                            item.RemiseType = DiscountTypes[1];
                            item.RemiseValue = line.Remise;
                            anyItemHadDiscount = true;
                        }
                        // Handlers are attached before the item joins the cart, so its later edits
                        // are observed.
                        AttachCartLineHandlers(item);
                        CartLines.Add(item);
                    }
                    continue;
                }

                // A non-serial line keeps its saved quantity; serial tracking comes from the
                // product and defaults to false when the product is missing.
                var newItem = new SaleCartLineItem
                {
                    ProductId = line.ProductId,
                    Product = product,
                    VariantId = line.VariantId,
                    VariantStock = product is { HasVariants: true } && variant != null
                        ? variant.Quantity : null,
                    ProductName = line.EffectiveProductName,
                    Reference = line.EffectiveReference,
                    PrixUnitaire = line.PrixUnitaire,
                    Quantite = line.Quantite,
                    TracksSerialNumbers = product?.TracksSerialNumbers ?? false,
                    CoutAchatUnitaire = line.CoutUnitaire,
                    TauxTva = line.TauxTva,
                    Options = options,
                    HasOptionGroups = hasOptionGroups
                };
                if (!preResumedHasLineDiscounts && line.Remise > 0)
                {
                    newItem.RemiseType = DiscountTypes[1];
                    newItem.RemiseValue = line.Remise;
                    anyItemHadDiscount = true;
                }
                AttachCartLineHandlers(newItem);
                CartLines.Add(newItem);
            }

            // Line remises are only copied when the sale's Remise is not positive, so this branch
            // runs exactly when Remise > 0.
            if (preResumedHasLineDiscounts && !anyItemHadDiscount)
            {
                // The till applies its promotions to the lines again, so only the rest of the saved
                // remise comes back as the global discount.
                PricingAndPromotionService.ApplyPricingAndPromotionsToCart(CartLines, ActivePricingTier, _activePromotions, null);
                GlobalDiscountType = DiscountTypes[1];
                // Worked example: Remise 10 with promotions worth 4 gives a global discount of 6;
                // if promotions reach 12, Math.Max clamps the result to 0.
                GlobalDiscountValue = Math.Max(0m, resumed.Remise - CartLines.Sum(l => l.LineRemiseTTC));
            }
            else
            {
                // Otherwise any global discount from an earlier cart is reset to zero percent.
                GlobalDiscountType = "%";
                GlobalDiscountValue = 0;
            }

            // A draft without a linked customer gets an unsaved Customer named from NomClient,
            // falling back to "Client comptant".
            SelectedCustomer = resumed.Customer
                ?? new Customer { Nom = resumed.NomClient ?? "Client comptant" };
            // Raised explicitly because the display name depends on SelectedCustomer.
            OnPropertyChanged(nameof(CustomerDisplayName));
            // Selects the last rebuilt line; this is null when every line was dropped.
            SelectedCartLine = CartLines.LastOrDefault();
            // Totals are recomputed only after lines, discount and customer are all in place.
            RecalculateTotals();

            // The warning needs both dropped serials and an assigned message delegate; otherwise
            // nothing is shown.
            if (dropped.Count > 0 && ShowMessageAsync != null)
                await ShowMessageAsync($"Attention : {dropped.Count} numéro(s) de série "
                    + $"ne sont plus en stock et ont été retirés du panier ({string.Join(", ", dropped)}).");
        }
        finally
        {
            // Disposes only the context created here, even when a query above throws.
            if (existingDb == null) await db.DisposeAsync();
        }
    }
}
