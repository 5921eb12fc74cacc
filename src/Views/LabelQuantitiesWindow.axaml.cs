using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Dialogue « Étiquettes » d'un produit : une ligne par déclinaison, avec un compteur
/// d'étiquettes à imprimer propre à chacune (0 = aucune). Valider renvoie la liste des
/// LabelItem à envoyer à l'impression ; annuler renvoie null.
/// </summary>
public partial class LabelQuantitiesWindow : Window
{
    public LabelQuantitiesWindow() => InitializeComponent(true);

    public LabelQuantitiesWindow(Product product, IEnumerable<ProductVariant> variants) : this()
    {
        TitleText.Text = "Étiquettes — " + product.Name;

        // ToList is needed so the OK handler reads the same row objects the controls edit. A
        // deferred Select would build new rows with no quantity when re-enumerated.
        var rows = variants.Select(v => new LabelQuantityRow
        {
            Variant = v, Label = v.Libelle, Reference = v.Reference
        }).ToList();
        RowsList.ItemsSource = rows;

        OkButton.Click += (_, _) =>
        {
            // A cleared counter gives a null Quantity, which counts as zero. The int cast drops
            // any fractional part.
            var items = rows.Where(r => (r.Quantity ?? 0) > 0)
                .Select(r => Mon_Gestionnaire_Pro.Services.BarcodeService.LabelItem.ForVariant(
                    product, r.Variant, (int)(r.Quantity ?? 0)))
                .ToList();
            // If every count is zero this returns an empty list, not null. Only cancelling returns
            // null.
            Close(items);
        };
        CancelButton.Click += (_, _) => Close(null);
    }
}
