/*
 * One ingredient line of a recipe editor. Picking an ingredient loads that product's variants
 * through a fresh database context. Any change to ingredient, variant or quantity raises Changed
 * so the owner can react. PendingVariantId lets a caller restore a variant choice across an
 * ingredient reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Une ligne du tableau d'ingrédients d'une recette.
    /// </summary>
    public partial class ComponentRow : ObservableObject
    {
        /// <summary>
        /// Factory used to open a short-lived context for each variant load, disposed right after.
        /// </summary>
        private readonly Func<AppDbContext> _newContext;

        public ComponentRow(Func<AppDbContext> newContext, IReadOnlyList<IngredientOption> ingredients)
        {
            _newContext = newContext;
            Ingredients = ingredients;
        }

        public IReadOnlyList<IngredientOption> Ingredients { get; }

        public ObservableCollection<VariantOption> Variants { get; } = [];
        public bool HasVariants => Variants.Count > 0;
        public string UnitText => Ingredient?.Product.UniteMesure ?? string.Empty;

        [ObservableProperty]
        private IngredientOption? _ingredient;

        [ObservableProperty] private VariantOption? _variant;
        [ObservableProperty] private decimal _quantity;

        /// <summary>Variante à re-sélectionner quand la liste de l'ingrédient est rechargée (ex. après
        /// une création inline) — consommée au premier <see cref="OnIngredientChanged"/> qui suit.</summary>
        internal int? PendingVariantId { get; set; }

        public event Action? Changed;

        partial void OnIngredientChanged(IngredientOption? value)
        {
            // Cleared first so switching to an ingredient without variants leaves no stale
            // choices.
            Variants.Clear();
            if (value?.Product is { HasVariants: true } p)
            {
                using var db = _newContext();
                // Only unarchived variants with a non-empty label are listed; ordering by Id after
                // SortOrder keeps ties stable.
                foreach (var v in db.ProductVariants.AsNoTracking()
                    .Where(v => v.ProductId == value.Id && !v.IsArchived && v.Libelle != "")
                    .OrderBy(v => v.SortOrder).ThenBy(v => v.Id)
                    .ToList())
                    Variants.Add(new VariantOption(v));
            }
            // Reselects the pending variant only if it is still listed, e.g. pending 7 with loaded
            // ids 5 and 7 selects 7; otherwise Variant becomes null. Clearing it means later
            // ingredient changes will not reapply it.
            Variant = Variants.FirstOrDefault(v => v.Id == PendingVariantId);
            PendingVariantId = null;
            // Both are computed properties, so they must be notified by hand.
            OnPropertyChanged(nameof(HasVariants));
            OnPropertyChanged(nameof(UnitText));
            // Setting Variant above may already have raised Changed, so one ingredient change can
            // raise it twice.
            Changed?.Invoke();
        }

        partial void OnVariantChanged(VariantOption? value) => Changed?.Invoke();
        partial void OnQuantityChanged(decimal value) => Changed?.Invoke();
    }
}
