using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une variante du choix : référence SKU + chaque attribut + dispo +
/// prix résolu. Seul ce qu'il faut au guichet pour décider à un coup
/// d'œil.
/// </summary>
public sealed class VariantChoice
{
    /// <summary>
    /// Every display value is computed once here, so a later change to the variant's quantity or
    /// price will not show until the choice is rebuilt.
    /// </summary>
    public VariantChoice(Product product, ProductVariant variant)
    {
        Variant = variant;
        Label = variant.Libelle;
        Reference = variant.Reference;
        // An unstocked product is always available, whatever its quantity; a stocked one needs a
        // quantity strictly above zero.
        IsAvailable = !product.IsStocked || variant.Quantity > 0;
        StockText = !product.IsStocked ? product.ItemTypeLabel
            : variant.Quantity > 0 ? $"{Common.Qty.Format(variant.Quantity)} en stock"
            : "Rupture";
        // Colour precedence: unstocked grey first, then out of stock (zero or negative) red, then
        // low stock orange, else green.
        StockColor = !product.IsStocked ? "#64748B"
            : variant.Quantity <= 0 ? "#E53935"
            : variant.IsStockBas(product) ? "#FB8C00"
            : "#2E7D32";
        // N0 drops decimals, so an effective price of 1500.6 displays as "1 501 FCFA" or "1,501
        // FCFA" depending on the current culture's separators.
        PriceText = $"{variant.EffectivePrice(product):N0} FCFA";

        // Le premier attribut coloré donne le pastille du choix (rouge,
        // bleu…) : quand on vend un t-shirt aux 7 couleurs et 6 tailles,
        // la couleur se lit d'un coup d'œil.
        Swatch = variant.Values.Select(v => v.AttributeValue)
                     .FirstOrDefault(v => v != null && v.HasColor)?.ColorHex;
    }

    public ProductVariant Variant { get; }
    public string Label { get; }
    public string Reference { get; }
    public bool IsAvailable { get; }

    /// <summary>
    /// Unavailable choices stay listed but dimmed; Pick below ignores them.
    /// </summary>
    public double Opacity => IsAvailable ? 1 : 0.45;
    public string Background => IsAvailable ? "#FFFFFF" : "#F1F5F9";
    public string Border => IsAvailable ? "#CBD5E1" : "#E2E8F0";
    public string StockText { get; }
    public string StockColor { get; }
    public string PriceText { get; }
    public string? Swatch { get; }
    public bool HasSwatch => !string.IsNullOrEmpty(Swatch);
}

/// <summary>
/// Le choix de la variante du produit d'un coup d'œil — la grille à
/// pastilles : on voit tout l'assortiment (couleurs, tailles)
/// en un coup d'œil, un seul clic, et la vente repart dans le panier.
/// </summary>
public partial class VariantPickerViewModel : ViewModelBase
{
    public VariantPickerViewModel(Product product, IEnumerable<ProductVariant> variants)
    {
        Title = product.Name;
        Choices = variants.Select(v => new VariantChoice(product, v)).ToList();
    }

    public string Title { get; }
    public List<VariantChoice> Choices { get; }
    public bool IsEmpty => Choices.Count == 0;

    /// <summary>Officialisé par un clic sur une pastille.</summary>
    public event Action<ProductVariant>? Picked;

    [RelayCommand]
    private void Pick(VariantChoice? choice)
    {
        // A null or unavailable choice raises nothing, so a dimmed tile cannot reach the cart.
        if (choice != null && choice.IsAvailable)
        {
            Picked?.Invoke(choice.Variant);
        }
    }

    /// <summary>Charge les variantes actives du produit (hors variante par
    /// défaut sans libellé, qui porte la vente sans option).</summary>
    public static VariantPickerViewModel Load(Product product)
    {
        // The context lives only for this query; AsNoTracking plus the eager Include keep the
        // returned variants usable after it is disposed.
        using var ctx = new AppDbContext();
        var variants = ctx.ProductVariants.AsNoTracking()
            .Include(v => v.Values).ThenInclude(v => v.AttributeValue)
            .Where(v => v.ProductId == product.Id && !v.IsArchived
                        && !(v.IsDefault && v.Libelle == ""))
            .OrderBy(v => v.SortOrder).ThenBy(v => v.Id).ToList();
        return new VariantPickerViewModel(product, variants);
    }
}
