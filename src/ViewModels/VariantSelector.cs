using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une variante dans la liste déroulante de son produit : le libellé
/// métier, la référence SKU et le stock en regard.
/// </summary>
public sealed class VariantOption
{
    /// <summary>
    /// Every property reads the wrapped variant live, unlike VariantChoice which copies its values.
    /// </summary>
    public VariantOption(ProductVariant variant) => Variant = variant;
    public ProductVariant Variant { get; }
    public int Id => Variant.Id;
    /// <summary>
    /// A blank or whitespace label falls back to the SKU reference so the drop-down never shows an
    /// empty line.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Variant.Libelle) ? Variant.Reference : Variant.Libelle;
    public string Detail => $"{Variant.Reference} · {Common.Qty.Format(Variant.Quantity)} en stock";
}

/// <summary>
/// La liste déroulante de choix de la variante du produit, pour les
/// écrans où une variante se saisit autant que son produit (ventes,
/// achats/commandes fournisseur, entrées de stock, ajustements).
///
/// Un produit sans variante n'ouvre aucune liste : là où il n'y a pas
/// d'assortiment, la ligne se confond avec le produit. Un produit avec
/// variante(s) en impose une : le choisir sans sa variante, c'était ouvrir
/// la porte à un stock de produit sans aucune variante.
/// </summary>
public partial class VariantSelector : ObservableObject
{
    /// <summary>
    /// Levé à chaque changement de la variante choisie.
    /// </summary>
    public event Action? SelectionChanged;

    public ObservableCollection<VariantOption> Items { get; } = new();

    [ObservableProperty]
    private VariantOption? _selected;

    /// <summary>
    /// Le sélecteur n'est visible que pour un produit à variantes : les
    /// produits simples continuent de vendre sans option.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible;

    /// <summary>
    /// La variante au choix maintenant — nulle dès qu'un produit sans
    /// variante (ou rien du tout) est visé : la saisie précédente ne doit
    /// pas survivre à l'article changé.
    /// </summary>
    public int? SelectedId => IsVisible ? Selected?.Id : null;

    public ProductVariant? SelectedVariant => IsVisible ? Selected?.Variant : null;

    partial void OnSelectedChanged(VariantOption? value) => SelectionChanged?.Invoke();

    /// <summary>
    /// Charge les variantes du produit (celles du catalogue lui-même :
    /// jamais une variante d'un autre produit) ; <paramref name="preselectId"/>
    /// pré-sélectionne celle du panier en cours ou celle imposée par le
    /// scan d'un code barre. Sans produit, ou sans variante, le sélecteur
    /// est masqué et vidé.
    /// </summary>
    public void Load(Product? product, int? preselectId = null,
        bool includeArchived = false, Func<AppDbContext>? newContext = null)
    {
        // Clearing first guarantees a previous product's variants never remain selectable, even
        // when the new product has none.
        Items.Clear();
        Selected = null;
        // The database is queried only when the product is non-null and flags HasVariants;
        // otherwise the selector ends empty and hidden.
        if (product is { HasVariants: true })
        {
            // newContext lets a caller supply its own context factory; the context is disposed at
            // the end of this block.
            using var ctx = newContext?.Invoke() ?? new AppDbContext();
            // Les variantes archivées ne sont proposées qu'à la demande.
            var variants = ctx.ProductVariants.AsNoTracking()
                .Where(v => v.ProductId == product.Id
                            && (includeArchived || !v.IsArchived)
                            && !(v.IsDefault && v.Libelle == ""))
                .OrderBy(v => v.SortOrder).ThenBy(v => v.Id).ToList();
            foreach (var v in variants)
            {
                Items.Add(new VariantOption(v));
            }
        }
        // A product flagged HasVariants whose only variant is the unlabelled default still ends
        // hidden with no items.
        IsVisible = Items.Count > 0;
        // La variante pré-sélectionnée, sinon la seule proposée quand il
        // n'y en a qu'une ; à défaut, aucune (voir Validate).
        Selected = Items.FirstOrDefault(o => o.Id == preselectId)
                   ?? (Items.Count == 1 ? Items[0] : null);
    }

    /// <summary>
    /// Le refus de produire la ligne sans sa variante : <c>null</c> quand
    /// tout va — produit sans variante, ou une variante de ce produit est
    /// choisie.
    /// </summary>
    public string? Validate(Product? product) =>
        product == null || !product.HasVariants || Selected != null
            ? null
            : $"Choisissez la variante de « {product.Name} ».";
}
