using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Produit proposé comme ingrédient dans une liste de choix.</summary>
public sealed class IngredientOption
{
    public IngredientOption(Product product) => Product = product;
    public Product Product { get; }

    public int Id => Product.Id;

    /// <summary>
    /// ToString returns this label, so a combo box or list showing the option without a template
    /// displays the same text.
    /// </summary>
    public string Label => $"{Product.Name} ({Product.Reference}) — {Product.UniteMesure}";

    public override string ToString() => Label;
}
