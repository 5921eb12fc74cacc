/*
 * Holds the lot, option-group, composition and variant state of the product editor within a
 * partial view model. LoadLots and LoadOptionsAsync copy a product's stored values into fields and
 * bindable collections, and FillLotsInput and FillOptionsInput copy the edited state back into a
 * ProductInput. Commands change LinkedOptionGroups and ComponentRows in memory, call MarkDirty,
 * and raise change notifications for the computed properties through NotifyOptions, while
 * NotifyVariants does the same for the variant properties. Rows built by NewComponentRow receive
 * the ingredient list that LoadOptionsAsync fills, so rows created before that load see an older
 * or unset list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
    /// With a null product, lot tracking is off and the expiry alert text is empty. In every case
    /// the initial-lot fields and _openingLots are cleared.
    /// </summary>
    private void LoadLots(Product? product)
    {
        // The loaded value is kept separately from TracksLots, which the user can change.
        _originalTracksLots = product?.TracksLots == true;
        TracksLots = _originalTracksLots;
        // A missing alert value shows an empty box rather than "0".
        ExpiryAlertDaysText = product?.ExpiryAlertDays?.ToString() ?? string.Empty;
        InitialLotNumero = string.Empty;
        InitialLotExpiration = null;
        InitialLotDateUnknown = false;
        _openingLots = null;
        NotifyLots();
    }

    private void FillLotsInput(ProductInput input)
    {
        // Lots are tracked only for stocked items, so the TracksLots checkbox is ignored when
        // IsStocked is false.
        input.TracksLots = IsStocked && TracksLots;
        // Blank or non-integer text such as "7 j" yields null. " 14 " is trimmed and yields 14.
        input.ExpiryAlertDays = int.TryParse(ExpiryAlertDaysText?.Trim(), out var j) ? j : null;
        input.OpeningLots = _openingLots;
        // An initial lot is sent only when tracking is on and a lot number was typed. When the
        // date is marked unknown, the expiry is null whatever date was picked; otherwise the time
        // part is dropped with .Date.
        if (input.TracksLots && InitialLotNumero.Trim().Length > 0)
            input.InitialLot = new LotPick(null, InitialLotNumero.Trim(),
                InitialLotDateUnknown ? null : InitialLotExpiration?.Date, 0m, null, InitialLotDateUnknown);
    }

    /// <summary>Demande le nom d'un nouveau groupe d'options.</summary>
    public Func<Task<string?>>? PromptGroupNameAsync { get; set; }

    /// <summary>Options visibles dans l'article (Catalogue > Réglages) ou déjà rattachées (aucun groupe caché par erreur).</summary>
    public bool ShowOptionsSection => CatalogSettings.IsVisible("Options") || LinkedOptionGroups.Count > 0;
    /// <summary>
    /// Like the options section, this stays visible when components exist, even if the setting
    /// hides it.
    /// </summary>
    public bool ShowCompositionSection => CatalogSettings.IsVisible("Composition") || ComponentRows.Count > 0;
    public bool HasLinkedOptionGroups => LinkedOptionGroups.Count > 0;
    public bool HasComponents => ComponentRows.Count > 0;
    /// <summary>
    /// Managing options needs both edit rights and catalog management rights for the current user.
    /// </summary>
    public bool CanManageOptions => CanEdit && CatalogService.CanManage(CurrentUser);

    /// <summary>Description du panneau POS (clients) pour indiquer le rôle du bloc dans l'article.</summary>
    public string OptionsHint => HasVariants
        ? "Les groupes choisis s'appliquent à toutes les variantes de l'article. À la vente, un panneau propose leurs choix."
        : "À la vente, un panneau propose les choix de ces groupes (sauce, cuisson, suppléments…), avec leur supplément.";

    /// <summary>
    /// The wording depends on IsStocked, so NotifyOptions must run when that value changes.
    /// </summary>
    public string CompositionHint => IsStocked
        ? "Ingrédients sortis du stock à chaque unité vendue (quantité × quantité vendue), valorisés au PUMP. Ils ne sont pas facturés."
        : "Article non stocké (plat préparé) : sa vente consomme ces ingrédients, valorisés au PUMP ; leur coût entre dans la marge.";

    /// <summary>
    /// These properties are computed and have no backing field, so their bindings refresh only
    /// through this call after LinkedOptionGroups or ComponentRows change.
    /// </summary>
    private void NotifyOptions()
    {
        foreach (var p in new[] { nameof(ShowOptionsSection), nameof(ShowCompositionSection),
                                  nameof(HasLinkedOptionGroups), nameof(HasComponents), nameof(CanManageOptions), nameof(OptionsHint), nameof(CompositionHint) })
            OnPropertyChanged(p);
    }

    private async Task LoadOptionsAsync(AppDbContext db, Product? product = null)
    {
        // Archived groups are fetched so that links to them still appear among the linked groups.
        // Only non-archived groups are offered for adding.
        var all = await OptionService.GetGroupsAsync(db, includeArchived: true);
        var links = product == null
            ? new List<ProductOptionGroupLink>()
            : await db.ProductOptionGroupLinks.AsNoTracking().Where(l => l.ProductId == product.Id).OrderBy(l => l.Position).ToListAsync();
        LinkedOptionGroups.Clear();
        foreach (var link in links)
        {
            // A link whose group is not in the fetched list is skipped without a message.
            var group = all.FirstOrDefault(g => g.Id == link.GroupId);
            if (group != null) LinkedOptionGroups.Add(group);
        }
        AvailableOptionGroups.Clear();
        foreach (var group in all.Where(g => !g.IsArchived))
            AvailableOptionGroups.Add(group);

        // Ingredient candidates are non-archived stocked products without serial-number tracking.
        // The product being edited is excluded, so it cannot be its own component.
        _ingredients = (await db.Products.AsNoTracking()
                .Where(p => !p.IsArchived && p.ItemType == "Stocke"
                            && !p.TracksSerialNumbers && (product == null || p.Id != product.Id))
                .OrderBy(p => p.Name).ToListAsync())
            .Select(p => new IngredientOption(p)).ToList();

        ComponentRows.Clear();
        if (product != null)
        {
            var components = await db.ProductComponents.AsNoTracking()
                .Where(c => c.ProductId == product.Id).OrderBy(c => c.SortOrder).ToListAsync();
            foreach (var component in components)
            {
                var row = NewComponentRow();
                row.PendingVariantId = component.ComponentVariantId;
                // If the component's product is no longer a candidate, for example because it was
                // archived, Ingredient is null and FillOptionsInput drops the row.
                row.Ingredient = _ingredients.FirstOrDefault(i => i.Id == component.ComponentProductId);
                row.Quantity = component.Quantity;
                ComponentRows.Add(row);
            }
        }

        // Records whether anything was attached at load time. FillOptionsInput then still writes
        // the lists when both sections are hidden, so removals are saved.
        _hadOptionsOrComponents = LinkedOptionGroups.Count > 0 || ComponentRows.Count > 0;
        OptionsMessage = string.Empty;
        NotifyOptions();
    }

    private ComponentRow NewComponentRow()
    {
        // Every row shares the context factory and the current ingredient list, and any edit
        // inside a row marks the editor dirty.
        var row = new ComponentRow(_newContext, _ingredients);
        row.Changed += MarkDirty;
        return row;
    }

    private void FillOptionsInput(ProductInput input)
    {
        // When both sections are hidden and nothing was attached at load, the input's option and
        // component fields are left untouched.
        if (!ShowOptionsSection && !ShowCompositionSection && !_hadOptionsOrComponents) return;
        input.OptionGroupIds = LinkedOptionGroups.Select(g => g.Id).ToList();
        // Rows with no chosen ingredient are left out. The variant id is null when no variant is
        // picked.
        input.Components = ComponentRows.Where(r => r.Ingredient != null).Select(r => new ComponentInput
        {
            ComponentProductId = r.Ingredient!.Id,
            ComponentVariantId = r.Variant?.Id,
            Quantity = r.Quantity
        }).ToList();
    }

    [RelayCommand]
    private void AddOptionGroup()
    {
        OptionsMessage = string.Empty;
        if (GroupToAdd == null) return;
        // Duplicates are detected by Id, not by object reference.
        if (LinkedOptionGroups.Any(g => g.Id == GroupToAdd.Id))
        {
            OptionsMessage = $"Le groupe « {GroupToAdd.Name} » est déjà rattaché.";
            return;
        }
        // The limit is 10 groups per product. An 11th attempt shows the message and keeps
        // GroupToAdd selected.
        if (LinkedOptionGroups.Count >= 10)
        {
            OptionsMessage = "Un article a au plus 10 groupes d'options.";
            return;
        }
        LinkedOptionGroups.Add(GroupToAdd);
        // Clearing the selection after a successful add lets the picker start fresh.
        GroupToAdd = null;
        MarkDirty();
        NotifyOptions();
    }

    [RelayCommand]
    private void RemoveOptionGroup(OptionGroup group)
    {
        if (group == null) return;
        LinkedOptionGroups.Remove(group);
        MarkDirty();
        NotifyOptions();
    }

    [RelayCommand]
    private void MoveOptionGroupUp(OptionGroup group) => MoveLinkedGroup(group, -1);

    [RelayCommand]
    private void MoveOptionGroupDown(OptionGroup group) => MoveLinkedGroup(group, +1);

    private void MoveLinkedGroup(OptionGroup group, int direction)
    {
        if (group == null) return;
        var index = LinkedOptionGroups.IndexOf(group);
        var target = index + direction;
        // Moves past either end are ignored. For example, the first group moved up gives target
        // -1, and the last moved down gives target Count.
        if (index < 0 || target < 0 || target >= LinkedOptionGroups.Count) return;
        // The count does not change here, so NotifyOptions is not needed.
        LinkedOptionGroups.Move(index, target);
        MarkDirty();
    }

    /// <summary>Crée un groupe vide (Choix unique, non obligatoire : l'article reste rattachable à d'autres)
    /// et le rattache directement ; les choix se saisissent ensuite dans Articles > Catalogue > Options.</summary>
    [RelayCommand]
    private async Task NewOptionGroupAsync()
    {
        OptionsMessage = string.Empty;
        var user = CurrentUser;
        // Returns silently when there is no user, no management right, or no prompt delegate set
        // by the view.
        if (user == null || !CatalogService.CanManage(user) || PromptGroupNameAsync == null) return;
        var name = await PromptGroupNameAsync();
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await using var db = _newContext();
            var group = await OptionService.CreateGroupAsync(db, user, name, 0, 1);
            // The group is read back through GetGroupsAsync so the instance added to the lists has
            // the same shape as loaded groups.
            var created = (await OptionService.GetGroupsAsync(db, includeArchived: true)).First(g => g.Id == group.Id);
            AvailableOptionGroups.Add(created);
            // The new group is always made available but is linked only while fewer than 10 are
            // attached. The success message is shown either way.
            if (LinkedOptionGroups.Count < 10) LinkedOptionGroups.Add(created);
            MarkDirty();
            NotifyOptions();
            OptionsMessage = $"Groupe « {created.Name} » créé (un choix facultatif). Ajoutez ses choix dans Articles > Catalogue > Options.";
        }
        catch (Exception ex) when (ex is CatalogException or UnauthorizedAccessException)
        {
            // Only catalog and authorization errors are shown to the user; any other exception
            // leaves the command.
            OptionsMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void AddComponent()
    {
        // A new row has no ingredient, so it is ignored at save until one is picked.
        ComponentRows.Add(NewComponentRow());
        MarkDirty();
        NotifyOptions();
    }

    [RelayCommand]
    private void RemoveComponent(ComponentRow row)
    {
        if (row == null) return;
        ComponentRows.Remove(row);
        MarkDirty();
        NotifyOptions();
    }

    /// <summary>Attributs choisis, dans l'ordre de sélection (le premier est l'axe principal des variantes).</summary>
    public IReadOnlyList<AttributeChoice> SelectedAttributes => _selectedOrder;

    /// <summary>Demande une valeur d'attribut.</summary>
    public Func<string, Task<string?>>? PromptValueAsync { get; set; }

    /// <summary>Demande une confirmation (oui/non).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public string? VariantsError => Error("Variants");
    public bool ShowVariantsSection => HasVariants;
    /// <summary>
    /// Variants can be switched on only for a product that had none when it was loaded.
    /// </summary>
    public bool CanToggleVariants => CanEdit && !_originalHasVariants;
    /// <summary>
    /// For a product that already had variants, attribute choice stays open only while no stock
    /// movement exists.
    /// </summary>
    public bool IsAttributeChoiceEnabled => CanEdit && (!_originalHasVariants || !Locks.HasMovements);
    public bool HasAttributes => AvailableAttributes.Count > 0;
    public bool HasNoAttributes => AvailableAttributes.Count == 0;
    public bool HasVariantRows => VariantRows.Count > 0;

    /// <summary>Articles existants avec mouvements : il faut ventiler le stock actuel entre variantes.</summary>
    public bool NeedsStockMapping => HasVariants && !_originalHasVariants && IsEditing
                                     && (Locks.HasMovements || CurrentStock != 0);
    public string StockMappingText => $"Le stock actuel de l'article ({Qty.Format(CurrentStock)} {UniteMesure}) et son historique correspondent à :";
    /// <summary>
    /// Counts both the stock already held by existing variants and the initial stock typed for new
    /// ones.
    /// </summary>
    public decimal TotalVariantStock => VariantRows.Sum(r => r.ExistingStock + r.InitialStock);
    /// <summary>
    /// Existing rows are valued at their cost and new rows at their purchase price. For example,
    /// existing 5 at 200 plus new 3 at 150 gives 1000 + 450 = 1450.
    /// </summary>
    public decimal TotalVariantValue => VariantRows.Sum(r => r.IsExisting ? r.ExistingStock * r.ExistingCost : r.InitialStock * r.PrixAchat);
    /// <summary>
    /// The value is rounded to a whole amount before it is formatted.
    /// </summary>
    public string VariantTotalsText => $"{VariantRows.Count:N0} variante(s) • stock total {Qty.Format(TotalVariantStock)} {UniteMesure} • valeur {AmountTextBox.Format(Math.Round(TotalVariantValue), 0)} {AppConfig.Currency}";
    public string VariantsHint => TracksSerialNumbers
        ? "Article suivi par numéros de série : le stock de chaque variante s'ajoute par « Entrée de stock », avec les numéros."
        : "Prix de vente à 0 = prix de l'article (hérité). Le stock initial crée un mouvement « Stock initial » par variante.";

    /// <summary>
    /// These properties all derive from variant state, so call this after any change to variant
    /// rows, attributes, HasVariants or stock values.
    /// </summary>
    private void NotifyVariants()
    {
        foreach (var p in new[] { nameof(ShowVariantsSection), nameof(CanToggleVariants), nameof(IsAttributeChoiceEnabled),
                                  nameof(HasAttributes), nameof(HasNoAttributes), nameof(HasVariantRows), nameof(NeedsStockMapping), nameof(StockMappingText),
                                  nameof(TotalVariantStock), nameof(TotalVariantValue), nameof(VariantTotalsText), nameof(VariantsHint),
                                  nameof(SelectedAttributes), nameof(ShowInitialStock), nameof(VariantsError) })
            OnPropertyChanged(p);
    }
}
