/*
 * Loads and edits the variant part of the product form: the attribute choices, their values and
 * one row per variant. LoadVariantsAsync reads attributes, the product's attribute links and its
 * variants, then fills AvailableAttributes, _selectedOrder and VariantRows. The commands change
 * that shared state, mark the form dirty and refresh it. FillVariantInput then copies the state
 * into a ProductInput. Every row is added through AddRow so its edits update the totals.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class AddProductViewModel : ViewModelBase
{
    /// <summary>
    /// With a null product every list starts empty, so a new product gets no preselected attributes
    /// and no rows.
    /// </summary>
    private async Task LoadVariantsAsync(AppDbContext db, Product? product = null)
    {
        var attributes = await AttributeService.GetAttributesAsync(db, true);
        var links = product == null
            ? []
            : await db.ProductAttributeLinks.AsNoTracking()
                .Where(l => l.ProductId == product.Id).OrderBy(l => l.Position).ToListAsync();
        var variants = product == null
            ? [] : await VariantService.GetVariantsAsync(db, product.Id, true);
        _usedVariantIds = product == null ? [] : await ProductService.UsedVariantIdsAsync(db, product.Id);
        _defaultVariantId = variants.FirstOrDefault(v => v.IsDefault)?.Id;
        _originalHasVariants = product?.HasVariants ?? false;
        IsVariantsExpanded = _originalHasVariants;
        // A value is blocked when any variant holding it has been used or has non-zero stock,
        // including negative stock such as -2.
        var blockedValues = variants.Where(v => _usedVariantIds.Contains(v.Id) || v.Quantity != 0)
            .SelectMany(v => v.Values.Select(x => x.AttributeValueId)).ToHashSet();
        var variantValues = variants.SelectMany(v => v.Values.Select(x => x.AttributeValueId)).ToHashSet();

        AvailableAttributes.Clear();
        _selectedOrder.Clear();
        // An archived attribute stays listed only when this product is already linked to it.
        foreach (var attribute in attributes.Where(a =>
                     !a.IsArchived || links.Any(l => l.AttributeId == a.Id)))
        {
            var choice = new AttributeChoice { Id = attribute.Id, Name = attribute.Name };
            // An archived value stays listed only when an existing variant uses it, so that
            // variant's checkbox can still show.
            foreach (var value in attribute.Values.Where(v => !v.IsArchived || variantValues.Contains(v.Id)))
                choice.Values.Add(new ValueChoice
                {
                    Id = value.Id, AttributeId = attribute.Id, Name = value.Name,
                    ColorHex = value.ColorHex, IsUsed = blockedValues.Contains(value.Id),
                    IsChecked = variantValues.Contains(value.Id)
                });
            // Checking or unchecking a value marks the form dirty.
            foreach (var value in choice.Values)
                value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ValueChoice.IsChecked)) MarkDirty(); };
            AvailableAttributes.Add(choice);
        }
        // Links come sorted by Position, so _selectedOrder keeps the saved attribute order. A link
        // whose attribute was filtered out is skipped.
        foreach (var link in links)
        {
            var choice = AvailableAttributes.FirstOrDefault(a => a.Id == link.AttributeId);
            if (choice == null) continue;
            choice.IsSelected = true;
            _selectedOrder.Add(choice);
        }
        foreach (var choice in AvailableAttributes)
            choice.IsLocked = !IsAttributeChoiceEnabled;

        VariantRows.Clear();
        // Rows are built only when the product was saved with variants. Otherwise the grid starts
        // empty even if variant records exist.
        if (_originalHasVariants)
        {
            // Maps each value id to its value so the label can be built in link order.
            var values = attributes.SelectMany(a => a.Values).ToDictionary(v => v.Id);
            var linkOrder = links.Select(l => l.AttributeId).ToList();
            foreach (var variant in variants)
            {
                var valueIds = variant.Values.Select(v => v.AttributeValueId).ToList();
                AddRow(new VariantRow
                {
                    Id = variant.Id, ValueIds = valueIds,
                    Label = VariantService.Label(valueIds, linkOrder, values),
                    IsUsed = _usedVariantIds.Contains(variant.Id),
                    ExistingStock = variant.Quantity, ExistingCost = variant.PrixAchat,
                    Reference = variant.Reference, CodeBarre = variant.CodeBarre ?? string.Empty,
                    PrixAchat = variant.PrixAchat, Price = variant.Price ?? 0m, IsActive = !variant.IsArchived
                });
            }
        }
        HasVariants = _originalHasVariants;
        NotifyVariants();
    }

    private void AddRow(VariantRow row)
    {
        // This value and the next are also recomputed in RefreshInheritedPrices. Both places must
        // stay in sync.
        row.InheritedPriceText = "hérité : " + AmountTextBox.Format(Price, 0);
        // Initial stock can be typed only on new rows, for stocked items without serial numbers,
        // while the form is editable.
        row.CanEditInitialStock = row.IsNew && IsStocked && !TracksSerialNumbers && CanEdit;
        // Any edit to a row marks the form dirty and refreshes the three totals shown for all
        // variants.
        row.Changed += () =>
        {
            MarkDirty();
            OnPropertyChanged(nameof(TotalVariantStock));
            OnPropertyChanged(nameof(TotalVariantValue));
            OnPropertyChanged(nameof(VariantTotalsText));
        };
        VariantRows.Add(row);
    }

    [RelayCommand]
    private void ToggleAttribute(AttributeChoice? choice)
    {
        if (choice == null || !IsAttributeChoiceEnabled) return;
        VariantsMessage = string.Empty;
        if (choice.IsSelected)
        {
            // Removal is refused when any existing row has been used or has non-zero stock, not
            // only rows that carry this attribute.
            if (VariantRows.Any(r => r.IsExisting && (r.IsUsed || r.ExistingStock != 0)) && _originalHasVariants)
            {
                VariantsMessage = "Cet attribut sert à des variantes qui ont déjà des mouvements : il ne peut plus être retiré.";
                return;
            }
            choice.IsSelected = false;
            _selectedOrder.Remove(choice);
        }
        else
        {
            // The limit is three: with three attributes selected, a fourth click only shows the
            // message.
            if (_selectedOrder.Count >= 3)
            {
                VariantsMessage = "Trois attributs au plus par article.";
                return;
            }
            choice.IsSelected = true;
            _selectedOrder.Add(choice);
        }
        MarkDirty();
        NotifyVariants();
    }

    [RelayCommand]
    private async Task NewValueAsync(AttributeChoice? choice)
    {
        // It returns silently when there is no prompt or the user cannot manage the catalog.
        if (choice == null || PromptValueAsync == null || !CatalogService.CanManage(CurrentUser)) return;
        var name = await PromptValueAsync(choice.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await using var db = _newContext();
            var value = await AttributeService.AddValueAsync(db, CurrentUser, choice.Id, name,
                ProductCategory.Normalize(choice.Name) is "couleur" ? AttributeSuggestions.ColorFor(name) : null);
            var item = new ValueChoice { Id = value.Id, AttributeId = choice.Id, Name = value.Name,
                ColorHex = value.ColorHex, IsChecked = true };
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ValueChoice.IsChecked)) MarkDirty(); };
            choice.Values.Add(item);
            VariantsMessage = $"Valeur « {value.Name} » ajoutée à « {choice.Name} ».";
        }
        catch (Exception ex) when (ex is CatalogException or UnauthorizedAccessException)
        {
            // Only catalog and authorization errors become a message. Any other exception
            // propagates.
            VariantsMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void ApplyPriceToAll()
    {
        // A BulkPrice of 0 or less makes every row fall back to the product price, because
        // FillVariantInput sends a null price in that case.
        foreach (var row in VariantRows) row.Price = BulkPrice;
        VariantsMessage = BulkPrice > 0
            ? $"Prix de vente {AmountTextBox.Format(BulkPrice, 0)} appliqué à toutes les variantes."
            : "Toutes les variantes reprennent le prix de l'article.";
    }

    [RelayCommand]
    private void ApplyCostToAll()
    {
        var count = 0;
        // Rows whose cost is not editable keep their cost, and the message reports only how many
        // rows changed.
        foreach (var row in VariantRows.Where(r => r.IsCostEditable))
        {
            row.PrixAchat = BulkCost;
            count++;
        }
        VariantsMessage = $"Prix d'achat {AmountTextBox.Format(BulkCost, 0)} appliqué à {count} variante(s) " +
                          "(le coût d'une variante qui a du stock vient de ses entrées).";
    }

    [RelayCommand]
    private void RemoveVariantRow(VariantRow? row)
    {
        if (row == null) return;
        // A row that cannot be removed must be deactivated instead.
        if (!row.CanRemove)
        {
            VariantsMessage = $"La variante « {row.Label} » a déjà servi : décochez « Active » pour l'archiver.";
            return;
        }
        VariantRows.Remove(row);
        MarkDirty();
        NotifyVariants();
    }

    private void RefreshInheritedPrices()
    {
        // Updates every row after the product price or the stock flags change, using the same
        // rules as AddRow.
        foreach (var row in VariantRows)
        {
            row.InheritedPriceText = "hérité : " + AmountTextBox.Format(Price, 0);
            row.CanEditInitialStock = row.IsNew && IsStocked && !TracksSerialNumbers && CanEdit;
        }
    }

    private void FillVariantInput(ProductInput input)
    {
        input.HasVariants = HasVariants;
        if (!HasVariants) return;
        // The product-level initial stock is zeroed because stock goes through the variant rows.
        input.InitialStock = 0;
        // Attribute ids are sent in selection order.
        input.AttributeIds = _selectedOrder.Select(a => a.Id).ToList();
        input.Variants = VariantRows.Select(r => new VariantInput
        {
            Id = r.Id, ValueIds = r.ValueIds,
            Reference = string.IsNullOrWhiteSpace(r.Reference) ? null : r.Reference.Trim(),
            CodeBarre = string.IsNullOrWhiteSpace(r.CodeBarre) ? null : r.CodeBarre.Trim(),
            PrixAchat = r.IsExisting && !r.IsCostEditable ? r.ExistingCost : r.PrixAchat,
            Price = r.Price > 0 ? r.Price : null,
            InitialStock = r.IsNew ? r.InitialStock : 0,
            IsActive = r.IsActive
        }).ToList();
    }
}
