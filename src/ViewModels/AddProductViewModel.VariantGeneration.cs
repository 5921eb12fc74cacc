/*
 * Builds the product's variant table from the checked values of the selected attributes, adding
 * only combinations not already shown. The method validates the choice, asks VariantService for
 * combinations and reference proposals, and appends new rows to VariantRows. When the current
 * stock must be mapped, one chosen combination takes over the existing variant's id, stock, cost,
 * reference and barcode. It then drops unchecked new rows, reorders the table and marks the view
 * model dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class AddProductViewModel : ViewModelBase
{
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task GenerateVariants()
    {
        VariantsMessage = string.Empty;
        if (_selectedOrder.Count == 0) { VariantsMessage = "Choisissez d'abord un à trois attributs (Couleur, Taille…)."; return; }
        // Each group holds the checked value ids of one attribute, in _selectedOrder order.
        var groups = _selectedOrder.Select<AttributeChoice, IReadOnlyList<int>>(a => a.Values.Where(v => v.IsChecked).Select(v => v.Id).ToList()).ToList();

        // Une case décochée est vide : un produit ne peut pas avoir 0 variante.
        var vide = _selectedOrder.FirstOrDefault(a => a.Values.All(v => !v.IsChecked));
        if (vide != null) { VariantsMessage = "Cochez au moins une valeur de « " + vide.Name + " »."; return; }

        var combos = VariantService.Combinations(groups);
        var existingKeys = VariantRows.Select(r => r.ComboKey).ToHashSet();
        // New rows are only combinations whose key matches no existing row, so running the command
        // again adds nothing twice.
        var nouvelles = combos.Where(c => !existingKeys.Contains(VariantService.ComboKey(c))).ToList();

        // The limit counts existing rows plus new ones: 180 rows and 30 new give 210, which is
        // rejected. Rows removed further down are not subtracted here.
        const int MaxVariantes = 200;
        if (VariantRows.Count + nouvelles.Count > MaxVariantes) { VariantsMessage = $"Ces choix donneraient {VariantRows.Count + nouvelles.Count} variantes : {MaxVariantes} au plus par article. Décochez des valeurs."; return; }
        // When ConfirmAsync is null, a batch of more than 50 proceeds without asking.
        if (nouvelles.Count > 50 && ConfirmAsync != null)
            if (!await ConfirmAsync($"{nouvelles.Count} variantes vont être créées. Continuer ?")) return;

        // Règle 23 : une seule combinaison porte le stock actuel, celle des
        // valeurs choisies pour chaque attribut.
        string? convertedKey = null;
        if (NeedsStockMapping)
        {
            var manquant = _selectedOrder.FirstOrDefault(a => a.ExistingStockValue == null);
            if (manquant != null) { VariantsMessage = "Indiquez d'abord à quelle valeur de « " + manquant.Name + " » correspond le stock actuel."; return; }
            // This is built in the same _selectedOrder order as the groups, so its key is formed
            // like the keys of the generated combinations.
            var odometre = _selectedOrder.Select(a => a.ExistingStockValue!.Id).ToList();
            convertedKey = VariantService.ComboKey(odometre);
            if (!combos.Any(c => VariantService.ComboKey(c) == convertedKey))
            { VariantsMessage = "Cochez aussi les valeurs choisies pour le stock actuel."; return; }
        }

        // These cover every value of the selected attributes, checked or not. ToDictionary throws
        // if two values share an id.
        var names = _selectedOrder.SelectMany(a => a.Values).ToDictionary(v => v.Id, v => v.Name);
        var labelOrder = _selectedOrder.Select(a => a.Id).ToList();
        var values = _selectedOrder.SelectMany(a => a.Values)
            .ToDictionary(v => v.Id, v => new ProductAttributeValue { Id = v.Id, AttributeId = v.AttributeId, Name = v.Name });
        var baseRef = string.IsNullOrWhiteSpace(Reference) ? "ART" : Reference.Trim();
        var used = VariantRows.Select(r => r.Reference).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in nouvelles)
        {
            // Only the stock combination converts, and only when a default variant id exists.
            // Otherwise that combination becomes an ordinary new row.
            var convert = VariantService.ComboKey(c) == convertedKey && _defaultVariantId.HasValue;
            var proposal = Services.Catalog.VariantService.ProposeReference(baseRef, c.Select(id => names[id]));
            var refValue = convert ? Reference : proposal;
            // If the proposal X is taken (case ignored), X-2, then X-3 and so on are tried. The
            // converted row keeps Reference unchanged.
            if (!convert) { int n = 2; while (used.Contains(refValue)) { refValue = $"{proposal}-{n}"; n++; } }
            used.Add(refValue);
            AddRow(new VariantRow
            {
                Id = convert ? _defaultVariantId : null,
                ValueIds = c.ToList(), Label = Services.Catalog.VariantService.Label(c, labelOrder, values),
                IsConvertedStock = convert, IsUsed = convert && Locks.HasMovements,
                ExistingStock = convert ? CurrentStock : 0,
                ExistingCost = convert ? PrixAchat : 0,
                Reference = refValue,
                CodeBarre = convert ? CodeBarre : string.Empty,
                PrixAchat = PrixAchat
            });
        }

        // Seules les lignes nouvelles dont la combinaison n'est plus cochée sont
        // retirées. Une variante enregistrée a pu recevoir du stock ou un
        // emplacement : décocher ses valeurs ne doit JAMAIS l'effacer à l'écran
        // alors que la base la conserve.
        var wanted = combos.Select(VariantService.ComboKey).ToHashSet();
        // Only new rows are removed; saved rows stay even when their values are unchecked.
        foreach (var row in VariantRows.Where(r => r.IsNew && !wanted.Contains(r.ComboKey)).ToList())
            VariantRows.Remove(row);
        var position = combos.Select((c, i) => (Key: VariantService.ComboKey(c), Ordre: i))
            .ToDictionary(x => x.Key, x => x.Ordre);
        // Rows follow the combination order. Rows with no current combination get int.MaxValue and
        // go last, in their previous relative order because OrderBy is stable.
        var ordonnees = VariantRows.OrderBy(r => position.TryGetValue(r.ComboKey, out var i) ? i : int.MaxValue).ToList();
        VariantRows.Clear();
        foreach (var row in ordonnees) VariantRows.Add(row);
        VariantsMessage = nouvelles.Count == 0
            ? "Aucune nouvelle combinaison : toutes existent déjà."
            : $"{nouvelles.Count} variante(s) ajoutée(s) au tableau. Elles seront créées à l'enregistrement.";
        MarkDirty();
        NotifyVariants();
    }
}
