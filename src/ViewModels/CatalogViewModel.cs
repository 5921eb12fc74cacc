/*
 * Drives the catalog administration screen: categories, units, variant attributes and their
 * values, option groups and choices, lot expiry settings, visible product-sheet fields and
 * activity templates. Every write goes through Run, which refuses non-managers, opens a fresh
 * context from the factory, calls a service, reloads categories, units, attributes and options on
 * that same context, then sets the status line and raises CatalogChanged. Selections are
 * remembered by id across reloads and restored, and each restore fires the matching partial
 * On…Changed handler that copies the row into the form fields. The view supplies ConfirmAsync and
 * EditCategoryAsync and must call LoadAsync before anything is listed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Administration du catalogue : catégories, unités, types d'activité (modèles) et champs de la fiche
/// article. Tout y est enregistré en base.
/// </summary>
public partial class CatalogViewModel : ViewModelBase
{
    /// <summary>
    /// Called for every load and every operation, so each unit of work gets its own context and
    /// disposes it when done.
    /// </summary>
    private readonly Func<AppDbContext> _newContext;
    /// <summary>
    /// Optional fixed user; when null, CurrentUser reads the session user on each access instead.
    /// </summary>
    private readonly User? _user;

    public CatalogViewModel(Func<AppDbContext>? contextFactory = null, User? currentUser = null, int initialTab = 0)
    {
        // Without a factory, contexts are built directly with the parameterless AppDbContext
        // constructor.
        _newContext = contextFactory ?? (() => new AppDbContext());
        _user = currentUser;
        // Writes the backing field, so no change notification is raised while the object is still
        // being built.
        _selectedTab = initialTab;
    }

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isStatusError;

    /// <summary>
    /// Evaluated on every access, so a session user that changes later is picked up by permission
    /// checks and by Run.
    /// </summary>
    private User? CurrentUser => _user ?? CurrentSession.CurrentUser;

    /// <summary>Catalogue réservé à l'administrateur et au profil Stock : les autres rôles le consultent ; les
    /// boutons de modification sont alors désactivés (cf. IsReadOnly).</summary>
    public bool CanManage => CatalogService.CanManage(CurrentUser);
    /// <summary>
    /// Plain negation of CanManage, for bindings that need the opposite flag.
    /// </summary>
    public bool IsReadOnly => !CanManage;

    /// <summary>Boîte de confirmation de la vue (suppression, fusion, archivage).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Ouvre la fenêtre d'édition d'une catégorie (renvoie l'identifiant créé ou modifié). Fourni par la
    /// vue, qui connaît les fenêtres.</summary>
    public Func<int?, int?, Task<int?>>? EditCategoryAsync { get; set; }

    /// <summary>Déclenché après toute modification : la vue recharge alors les listes qui en dépendent
    /// (catégories de la fiche article, etc.).</summary>
    public event Action? CatalogChanged;

    /// <summary>
    /// Single place that sets both the message and its error flag, so a success message always
    /// clears a previous error state.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        StatusMessage = message;
        IsStatusError = error;
    }

    /// <summary>Charge catégories, unités, types d'activité et champs de la fiche article.</summary>
    public async Task LoadAsync()
    {
        // One context serves all six loads. LoadOptionsAsync fills the ingredient list before any
        // choice is restored, and LoadActivities runs last because it caches the existing name
        // keys that its proposal build compares against.
        await using var db = _newContext();
        await LoadCategoriesAsync(db);
        await LoadUnitsAsync(db);
        await LoadAttributesAsync(db);
        await LoadOptionsAsync(db);
        LoadFields(db);
        LoadActivities(db);
    }

    /// <summary>
    /// Wrapper for every catalog write. The action receives the open context and the checked user
    /// and returns the success message; the lists are then reloaded on the same context. Fields and
    /// activity types are not reloaded here, so callers that change them reload them themselves.
    /// </summary>
    private async Task Run(Func<AppDbContext, User, Task<string>> action)
    {
        var user = CurrentUser;
        // Both conditions read CurrentUser, so a missing user and a role without rights lead to
        // the same refusal message and the action is never run.
        if (user is null || !CanManage)
        {
            Status("Votre profil permet de consulter le catalogue, pas de le modifier (réservé à l'administrateur et au profil Stock).", error: true);
            return;
        }
        try
        {
            await using var db = _newContext();
            // The action runs before the reloads, so any selection it sets inside the action (a
            // newly created group, for example) is captured by id and survives the reload.
            var message = await action(db, user);
            await LoadCategoriesAsync(db);
            await LoadUnitsAsync(db);
            await LoadAttributesAsync(db);
            await LoadOptionsAsync(db);
            Status(message);
            // Raised only after a successful action and reload; failures leave listeners
            // untouched.
            CatalogChanged?.Invoke();
        }
        catch (Exception ex) when (ex is CatalogException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Expected business failures show their own message as an error, without logging.
            Status(ex.Message, error: true);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with this class name as source and shown with a
            // generic prefix.
            LoggerService.LogException(ex, nameof(CatalogViewModel));
            Status($"L'opération a échoué : {ex.Message}", error: true);
        }
    }

    // =====================================================================
    // Catégories
    // =====================================================================

    public ObservableCollection<CategoryRow> Categories { get; } = new();
    /// <summary>
    /// Rebuilt on each selection change from the displayed categories, leaving out the selected one
    /// and archived ones.
    /// </summary>
    public ObservableCollection<CategoryRow> MergeTargets { get; } = new();

    /// <summary>
    /// Starts true, so archived categories are listed until the user unticks the option.
    /// </summary>
    [ObservableProperty] private bool _showArchivedCategories = true;

    /// <summary>
    /// The derived flags and the archive button label depend on the selection, so they are notified
    /// together with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedCategory), nameof(CanMoveSelected), nameof(ArchiveLabel), nameof(CanAddSubCategory))]
    private CategoryRow? _selectedCategory;

    public bool HasSelectedCategory => SelectedCategory != null;
    /// <summary>
    /// System categories cannot be reordered; a null selection also gives false.
    /// </summary>
    public bool CanMoveSelected => SelectedCategory is { IsSystem: false };
    /// <summary>
    /// Only a top-level, non-archived category can receive a sub-category, so the tree is at most
    /// two levels deep.
    /// </summary>
    public bool CanAddSubCategory => SelectedCategory is { IsSubCategory: false, IsArchived: false };

    /// <summary>
    /// The button label flips with the selected category's state; with no selection it reads
    /// "Archiver".
    /// </summary>
    public string ArchiveLabel => SelectedCategory?.IsArchived == true ? "Réactiver" : "Archiver";

    [ObservableProperty] private CategoryRow? _mergeTarget;

    /// <summary>
    /// Recomputes the merge candidates for the new selection. With a non-null selection the chosen
    /// target is reset, so a target picked for another category is never reused.
    /// </summary>
    partial void OnSelectedCategoryChanged(CategoryRow? value)
    {
        MergeTargets.Clear();
        if (value is null) return;
        foreach (var target in Categories.Where(c => c.Id != value.Id && !c.IsArchived))
            MergeTargets.Add(target);
        MergeTarget = null;
    }

    /// <summary>
    /// The reload task is discarded, so the setter returns at once and the list refreshes when the
    /// query completes.
    /// </summary>
    partial void OnShowArchivedCategoriesChanged(bool value) => _ = ReloadCategoriesAsync();

    /// <summary>
    /// Counts only the displayed rows; with archived categories hidden, the archived count shows 0.
    /// With 12 rows of which 3 are archived, it reads "9 catégorie(s) active(s), 3 archivée(s)".
    /// </summary>
    public string CategoriesSummary =>
        $"{Categories.Count(c => !c.IsArchived):N0} catégorie(s) active(s), {Categories.Count(c => c.IsArchived):N0} archivée(s)";

    private async Task ReloadCategoriesAsync()
    {
        await using var db = _newContext();
        await LoadCategoriesAsync(db);
    }

    /// <summary>
    /// Fetches every category, archived included, plus a per-category product count from one
    /// grouped query; products with no category are left out of the counts, and the archived filter
    /// is applied in memory.
    /// </summary>
    private async Task LoadCategoriesAsync(AppDbContext db)
    {
        // The rows are rebuilt as new CategoryRow objects, so the selection can only be restored
        // by id, captured before the list is cleared.
        var selectedId = SelectedCategory?.Id;
        var all = await CatalogService.GetCategoriesAsync(db, true);
        var counts = await db.Products.AsNoTracking()
            .Where(p => p.CategoryId != null)
            .GroupBy(p => p.CategoryId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Id, g => g.Count);

        Categories.Clear();
        // A category absent from the count dictionary has no products and gets 0.
        foreach (var category in all.Where(c => ShowArchivedCategories || !c.IsArchived))
            Categories.Add(new CategoryRow
            {
                Category = category,
                ProductCount = counts.TryGetValue(category.Id, out var count) ? count : 0
            });
        // Restoring the selection reruns OnSelectedCategoryChanged against the new rows; if the
        // category was deleted or is now hidden, the selection becomes null.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectedId);

        // CategoriesSummary is computed from the collection, so it needs an explicit notification
        // after each rebuild.
        OnPropertyChanged(nameof(CategoriesSummary));
    }

    [RelayCommand]
    private async Task NewCategoryAsync()
    {
        // Saving happens in the view's dialog, not through Run, so the permission check, the
        // reload and the CatalogChanged event are done here. Arguments are (category id, parent
        // id); (null, null) asks for a new top-level category.
        if (EditCategoryAsync is null || !CanManage) return;
        var id = await EditCategoryAsync(null, null);
        // A null result means the dialog was cancelled; nothing is reloaded.
        if (id is null) return;
        // Only categories are reloaded here, then the created category is selected by the id the
        // dialog returned.
        await ReloadCategoriesAsync();
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == id);
        Status($"Catégorie « {SelectedCategory?.FullName} » créée.");
        CatalogChanged?.Invoke();
    }

    [RelayCommand]
    private async Task NewSubCategoryAsync()
    {
        // A parent must be a top-level category; the dialog receives its id as the second
        // argument.
        if (EditCategoryAsync is null || !CanManage || SelectedCategory is not { IsSubCategory: false } parent) return;
        var id = await EditCategoryAsync(null, parent.Id);
        if (id is null) return;
        await ReloadCategoriesAsync();
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == id);
        Status($"Sous-catégorie « {SelectedCategory?.FullName} » créée.");
        CatalogChanged?.Invoke();
    }

    [RelayCommand]
    private async Task EditSelectedCategoryAsync()
    {
        if (EditCategoryAsync is null || !CanManage || SelectedCategory is null) return;
        // Passing the selected id as the first argument puts the dialog in edit mode.
        var id = await EditCategoryAsync(SelectedCategory.Id, null);
        if (id is null) return;
        await ReloadCategoriesAsync();
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == id);
        Status($"Catégorie « {SelectedCategory?.FullName} » enregistrée. Les articles rattachés affichent son nouveau nom.");
        CatalogChanged?.Invoke();
    }

    [RelayCommand] private Task MoveUpAsync() => MoveAsync(-1);
    [RelayCommand] private Task MoveDownAsync() => MoveAsync(1);

    /// <summary>
    /// Direction is -1 to move up and +1 to move down; the service applies it to the category's
    /// display order.
    /// </summary>
    private Task MoveAsync(int direction)
    {
        if (SelectedCategory is null) return Task.CompletedTask;
        // The id is taken before Run, so the action works on the category selected when the
        // command started even though Run reloads and reselects afterwards.
        var id = SelectedCategory.Id;
        return Run(async (db, user) =>
        {
            await CatalogService.MoveCategoryAsync(db, user, id, direction);
            return "Ordre d'affichage enregistré.";
        });
    }

    [RelayCommand]
    private async Task ToggleArchiveCategoryAsync()
    {
        if (SelectedCategory is null) return;
        var row = SelectedCategory;
        // The command toggles: an archived category is reactivated, an active one archived.
        var archive = !row.IsArchived;
        // Only archiving asks for confirmation, reactivation runs directly; without a ConfirmAsync
        // callback archiving also runs without asking. The text mentions sub-categories only when
        // the row is a top-level category.
        if (archive && ConfirmAsync is not null &&
            !await ConfirmAsync($"Archiver la catégorie « {row.FullName} » ?\n\n" +
                                $"Elle ne sera plus proposée pour les nouveaux articles. Ses {row.ProductCount} article(s) la gardent, " +
                                "ainsi que l'historique et les rapports." + (row.IsSubCategory ? string.Empty : "\nSes sous-catégories seront archivées aussi.")))
            return;

        await Run(async (db, user) =>
        {
            await CatalogService.SetCategoryArchivedAsync(db, user, row.Id, archive);
            return archive ? $"Catégorie « {row.FullName} » archivée." : $"Catégorie « {row.FullName} » réactivée.";
        });
    }

    [RelayCommand]
    private async Task MergeCategoryAsync()
    {
        if (SelectedCategory is null) return;
        // Merging needs a destination chosen from MergeTargets; without one the command stops with
        // an error message.
        if (MergeTarget is null)
        {
            Status("Choisissez la catégorie de destination de la fusion.", error: true);
            return;
        }
        var source = SelectedCategory;
        var target = MergeTarget;
        // The confirmation text quotes the source's product count as shown in the list, before the
        // merge.
        if (ConfirmAsync is not null &&
            !await ConfirmAsync($"Fusionner « {source.FullName} » dans « {target.FullName} » ?\n\n" +
                                $"Ses {source.ProductCount} article(s) passeront dans « {target.FullName} », " +
                                $"puis la catégorie « {source.FullName} » sera supprimée. L'opération est inscrite au journal d'audit."))
            return;

        await Run(async (db, user) =>
        {
            // The service returns the number of products moved, which goes into the success
            // message.
            var count = await CatalogService.MergeCategoryAsync(db, user, source.Id, target.Id);
            return $"Fusion faite : {count} article(s) déplacé(s) dans « {target.FullName} ».";
        });
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        if (SelectedCategory is null) return;
        var row = SelectedCategory;
        // Deletion asks for confirmation when a callback is set; whether a category in use can be
        // deleted is decided by the service.
        if (ConfirmAsync is not null && !await ConfirmAsync($"Supprimer définitivement la catégorie « {row.FullName} » ?"))
            return;

        await Run(async (db, user) =>
        {
            await CatalogService.DeleteCategoryAsync(db, user, row.Id);
            return $"Catégorie « {row.FullName} » supprimée.";
        });
    }

    // =====================================================================
    // Unités
    // =====================================================================

    public ObservableCollection<ProductUnit> Units { get; } = new();

    /// <summary>
    /// The form title also depends on the selection but is notified by hand in
    /// OnSelectedUnitChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedUnit), nameof(UnitArchiveLabel), nameof(CanRenameUnit))]
    private ProductUnit? _selectedUnit;

    public bool HasSelectedUnit => SelectedUnit != null;
    /// <summary>
    /// Also true with no selection, since a null unit does not match the pattern, so the name box
    /// is editable for a new unit.
    /// </summary>
    public bool CanRenameUnit => SelectedUnit is not { IsPredefined: true };
    public string UnitArchiveLabel => SelectedUnit?.IsArchived == true ? "Réactiver" : "Archiver";
    public string UnitFormTitle => SelectedUnit is null ? "Nouvelle unité" : $"Modifier « {SelectedUnit.Name} »";

    [ObservableProperty] private string _unitName = string.Empty;
    [ObservableProperty] private bool _unitAllowsDecimals;
    /// <summary>
    /// Kept as decimal for the numeric input and cast to int on save; 3 is the default shown when
    /// decimals are off.
    /// </summary>
    [ObservableProperty] private decimal _unitDecimals = 3;

    /// <summary>
    /// Copies the unit into the form; a null unit empties the form for a new one. A unit without
    /// decimals shows 3, so turning decimals on starts from that value.
    /// </summary>
    partial void OnSelectedUnitChanged(ProductUnit? value)
    {
        UnitName = value?.Name ?? string.Empty;
        UnitAllowsDecimals = value?.AllowsDecimals ?? false;
        UnitDecimals = value is { AllowsDecimals: true } ? value.Decimals : 3;
        OnPropertyChanged(nameof(UnitFormTitle));
    }

    /// <summary>
    /// Units are always listed with archived ones included; there is no filter toggle for them.
    /// </summary>
    private async Task LoadUnitsAsync(AppDbContext db)
    {
        var selectedId = SelectedUnit?.Id;
        Units.Clear();
        foreach (var unit in await CatalogService.GetUnitsAsync(db, includeArchived: true))
            Units.Add(unit);
        // Reselected by id, which refills the form from the stored values and drops unsaved edits.
        SelectedUnit = Units.FirstOrDefault(u => u.Id == selectedId);
    }

    [RelayCommand]
    private void NewUnit() => SelectedUnit = null;

    [RelayCommand]
    private async Task SaveUnitAsync()
    {
        // The form values are captured before Run; a null id means create, otherwise update the
        // selected unit.
        var id = SelectedUnit?.Id;
        var name = UnitName;
        var allows = UnitAllowsDecimals;
        // The cast truncates, so 2.7 becomes 2.
        var decimals = (int)UnitDecimals;
        await Run(async (db, user) =>
        {
            var unit = id is null
                ? await CatalogService.CreateUnitAsync(db, user, name, allows, decimals)
                : await CatalogService.UpdateUnitAsync(db, user, id.Value, name, allows, decimals);
            return $"Unité « {unit.Name} » enregistrée ({unit.DecimalsLabel.ToLowerInvariant()}).";
        });
    }

    [RelayCommand]
    private async Task ToggleArchiveUnitAsync()
    {
        if (SelectedUnit is null) return;
        var unit = SelectedUnit;
        // No confirmation is asked; the service receives the opposite of the row's IsArchived
        // flag.
        await Run(async (db, user) =>
        {
            await CatalogService.SetUnitArchivedAsync(db, user, unit.Id, !unit.IsArchived);
            // The message is picked from the captured row's flag, which the texts treat as the
            // state before the toggle.
            return unit.IsArchived
                ? $"Unité « {unit.Name} » réactivée."
                : $"Unité « {unit.Name} » archivée : elle n'est plus proposée dans les fiches.";
        });
    }

    [RelayCommand]
    private async Task DeleteUnitAsync()
    {
        if (SelectedUnit is null) return;
        var unit = SelectedUnit;
        // Deletion asks for confirmation when a callback is set; any refusal from the service ends
        // up in the status line through Run.
        if (ConfirmAsync is not null && !await ConfirmAsync($"Supprimer définitivement l'unité « {unit.Name} » ?"))
            return;
        await Run(async (db, user) =>
        {
            await CatalogService.DeleteUnitAsync(db, user, unit.Id);
            return $"Unité « {unit.Name} » supprimée.";
        });
    }

    // =====================================================================
    // Attributs de variante (module « décliner par attributs »)
    // =====================================================================

    public ObservableCollection<ProductAttribute> Attributes { get; } = new();
    /// <summary>
    /// Mirrors the values of the selected attribute; refilled in OnSelectedAttributeChanged.
    /// </summary>
    public ObservableCollection<ProductAttributeValue> AttributeValues { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedAttribute), nameof(AttributeArchiveLabel))]
    private ProductAttribute? _selectedAttribute;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedValue), nameof(ValueArchiveLabel))]
    private ProductAttributeValue? _selectedValue;

    public bool HasSelectedAttribute => SelectedAttribute != null;
    public bool HasSelectedValue => SelectedValue != null;
    public string AttributeArchiveLabel => SelectedAttribute?.IsArchived == true ? "Réactiver" : "Archiver";
    public string ValueArchiveLabel => SelectedValue?.IsArchived == true ? "Réactiver la valeur" : "Archiver la valeur";

    [ObservableProperty] private string _attributeName = string.Empty;
    [ObservableProperty] private string _valueName = string.Empty;
    [ObservableProperty] private string _valueColor = string.Empty;
    /// <summary>
    /// Starts true; toggling it reloads the attributes list.
    /// </summary>
    [ObservableProperty] private bool _showArchivedAttributes = true;

    /// <summary>
    /// Fills the name box and the values list from the attribute's Values collection, with no
    /// archived filter, and clears the value selection because it belonged to the previous
    /// attribute.
    /// </summary>
    partial void OnSelectedAttributeChanged(ProductAttribute? value)
    {
        AttributeName = value?.Name ?? string.Empty;
        AttributeValues.Clear();
        foreach (var v in value?.Values ?? Enumerable.Empty<ProductAttributeValue>())
            AttributeValues.Add(v);
        SelectedValue = null;
    }

    /// <summary>
    /// An empty color box stands for a value with no color.
    /// </summary>
    partial void OnSelectedValueChanged(ProductAttributeValue? value)
    {
        ValueName = value?.Name ?? string.Empty;
        ValueColor = value?.ColorHex ?? string.Empty;
    }

    partial void OnShowArchivedAttributesChanged(bool value) => _ = ReloadAttributesAsync();

    /// <summary>
    /// With no attribute at all, the summary becomes a hint pointing to the activity-type
    /// suggestions.
    /// </summary>
    public string AttributesSummary => Attributes.Count == 0
        ? "Aucun attribut : créez-en un (Couleur, Taille, Capacité…) ou utilisez les suggestions de l'onglet « Type d'activité »."
        : $"{Attributes.Count(a => !a.IsArchived):N0} attribut(s) actif(s)";

    private async Task ReloadAttributesAsync()
    {
        await using var db = _newContext();
        await LoadAttributesAsync(db);
    }

    /// <summary>
    /// Both ids are captured first: restoring the attribute refills AttributeValues and clears
    /// SelectedValue, so the value can only be restored afterwards, from the new list, by its id.
    /// </summary>
    private async Task LoadAttributesAsync(AppDbContext db)
    {
        var selectedId = SelectedAttribute?.Id;
        var selectedValueId = SelectedValue?.Id;
        Attributes.Clear();
        // Archived attributes are always fetched and then filtered in memory by
        // ShowArchivedAttributes.
        foreach (var attribute in await AttributeService.GetAttributesAsync(db, includeArchived: true))
            if (ShowArchivedAttributes || !attribute.IsArchived)
                Attributes.Add(attribute);
        SelectedAttribute = Attributes.FirstOrDefault(a => a.Id == selectedId);
        SelectedValue = AttributeValues.FirstOrDefault(v => v.Id == selectedValueId);
        OnPropertyChanged(nameof(AttributesSummary));
    }

    [RelayCommand]
    private Task CreateAttributeAsync()
    {
        // The name is read from the same text box used for renaming the selected attribute.
        var name = AttributeName;
        return Run(async (db, user) =>
        {
            var attribute = await AttributeService.CreateAttributeAsync(db, user, name, null);
            // Reloading inside the action lets the new attribute be selected, so Run's own reload
            // that follows keeps it selected by id.
            await LoadAttributesAsync(db);
            SelectedAttribute = Attributes.FirstOrDefault(a => a.Id == attribute.Id);
            return $"Attribut « {attribute.Name} » créé : ajoutez maintenant ses valeurs.";
        });
    }

    [RelayCommand]
    private Task RenameAttributeAsync()
    {
        if (SelectedAttribute is null) return Task.CompletedTask;
        var id = SelectedAttribute.Id;
        var name = AttributeName;
        return Run(async (db, user) =>
        {
            // Renames the selected attribute with the current text of the name box; the service
            // returns the saved attribute for the message.
            var attribute = await AttributeService.RenameAttributeAsync(db, user, id, name);
            return $"Attribut renommé en « {attribute.Name} ».";
        });
    }

    [RelayCommand] private Task MoveAttributeUpAsync() => MoveAttribute(-1);
    [RelayCommand] private Task MoveAttributeDownAsync() => MoveAttribute(1);

    /// <summary>
    /// Same -1 / +1 convention as categories, applied to the attributes' display order.
    /// </summary>
    private Task MoveAttribute(int direction)
    {
        if (SelectedAttribute is null) return Task.CompletedTask;
        var id = SelectedAttribute.Id;
        return Run(async (db, user) =>
        {
            await AttributeService.MoveAttributeAsync(db, user, id, direction);
            return "Ordre des attributs enregistré.";
        });
    }

    [RelayCommand]
    private Task ToggleArchiveAttributeAsync()
    {
        if (SelectedAttribute is null) return Task.CompletedTask;
        var attribute = SelectedAttribute;
        return Run(async (db, user) =>
        {
            // No confirmation; the message reads the captured attribute's flag as the state before
            // the toggle.
            await AttributeService.SetAttributeArchivedAsync(db, user, attribute.Id, !attribute.IsArchived);
            return attribute.IsArchived
                ? $"Attribut « {attribute.Name} » réactivé."
                : $"Attribut « {attribute.Name} » archivé : il n'est plus proposé pour de nouvelles variantes.";
        });
    }

    [RelayCommand]
    private async Task DeleteAttributeAsync()
    {
        if (SelectedAttribute is null) return;
        var attribute = SelectedAttribute;
        // The confirmation warns that the attribute's values are deleted with it.
        if (ConfirmAsync is not null &&
            !await ConfirmAsync($"Supprimer définitivement l'attribut « {attribute.Name} » et ses valeurs ?"))
            return;
        await Run(async (db, user) =>
        {
            await AttributeService.DeleteAttributeAsync(db, user, attribute.Id);
            return $"Attribut « {attribute.Name} » supprimé.";
        });
    }

    [RelayCommand]
    private Task AddValueAsync()
    {
        // A value needs a parent attribute; without one the command stops with an error instead of
        // calling the service.
        if (SelectedAttribute is null)
        {
            Status("Choisissez d'abord l'attribut auquel ajouter la valeur.", error: true);
            return Task.CompletedTask;
        }
        var attributeId = SelectedAttribute.Id;
        var name = ValueName;
        var color = ValueColor;
        return Run(async (db, user) =>
        {
            // An empty or blank color box is replaced by the color AttributeSuggestions.ColorFor
            // proposes for the value's name.
            var value = await AttributeService.AddValueAsync(db, user, attributeId, name,
                string.IsNullOrWhiteSpace(color) ? AttributeSuggestions.ColorFor(name) : color);
            // The input boxes are cleared only after the service succeeds; a failure keeps the
            // typed text for correction.
            ValueName = string.Empty;
            ValueColor = string.Empty;
            return $"Valeur « {value.Name} » ajoutée.";
        });
    }

    [RelayCommand]
    private Task SaveValueAsync()
    {
        if (SelectedValue is null) return Task.CompletedTask;
        var valueId = SelectedValue.Id;
        var name = ValueName;
        var color = ValueColor;
        return Run(async (db, user) =>
        {
            // Unlike adding, saving passes the color box as it stands, so an empty box is not
            // replaced by a suggested color.
            var value = await AttributeService.UpdateValueAsync(db, user, valueId, name, color);
            return $"Valeur « {value.Name} » enregistrée (le nom des variantes qui la portent suit).";
        });
    }

    [RelayCommand] private Task MoveValueUpAsync() => MoveValue(-1);
    [RelayCommand] private Task MoveValueDownAsync() => MoveValue(1);

    /// <summary>
    /// Moves the selected value within its attribute using the -1 / +1 direction.
    /// </summary>
    private Task MoveValue(int direction)
    {
        if (SelectedValue is null) return Task.CompletedTask;
        var id = SelectedValue.Id;
        return Run(async (db, user) =>
        {
            await AttributeService.MoveValueAsync(db, user, id, direction);
            return "Ordre des valeurs enregistré.";
        });
    }

    [RelayCommand]
    private Task ToggleArchiveValueAsync()
    {
        if (SelectedValue is null) return Task.CompletedTask;
        var value = SelectedValue;
        return Run(async (db, user) =>
        {
            // Toggles the value's archived state without confirmation.
            await AttributeService.SetValueArchivedAsync(db, user, value.Id, !value.IsArchived);
            return value.IsArchived ? $"Valeur « {value.Name} » réactivée." : $"Valeur « {value.Name} » archivée.";
        });
    }

    [RelayCommand]
    private async Task DeleteValueAsync()
    {
        if (SelectedValue is null) return;
        var value = SelectedValue;
        // Deletion asks for confirmation when a callback is set.
        if (ConfirmAsync is not null && !await ConfirmAsync($"Supprimer définitivement la valeur « {value.Name} » ?"))
            return;
        await Run(async (db, user) =>
        {
            await AttributeService.DeleteValueAsync(db, user, value.Id);
            return $"Valeur « {value.Name} » supprimée.";
        });
    }

    // =====================================================================
    // Groupes d'options / suppléments (module paramétrable « Suppléments »)
    // =====================================================================

    public ObservableCollection<OptionGroup> OptionGroups { get; } = new();
    /// <summary>
    /// Mirrors the choices of the selected group; refilled in OnSelectedGroupChanged.
    /// </summary>
    public ObservableCollection<OptionChoice> GroupChoices { get; } = new();
    /// <summary>
    /// Stocked products offered as ingredients for a choice; filled once by
    /// EnsureIngredientProductsAsync.
    /// </summary>
    public ObservableCollection<IngredientOption> IngredientProducts { get; } = new();
    /// <summary>
    /// Variants of the chosen ingredient; refilled each time ChoiceLinkedProduct changes.
    /// </summary>
    public ObservableCollection<VariantOption> LinkedVariants { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedGroup), nameof(GroupArchiveLabel))]
    private OptionGroup? _selectedGroup;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedChoice), nameof(ChoiceArchiveLabel), nameof(ChoiceAvailabilityLabel))]
    private OptionChoice? _selectedChoice;

    [ObservableProperty] private string _groupName = string.Empty;
    [ObservableProperty] private decimal _groupMin;
    /// <summary>
    /// A new group defaults to between 0 and 1 choice.
    /// </summary>
    [ObservableProperty] private decimal _groupMax = 1;

    [ObservableProperty] private string _choiceName = string.Empty;
    [ObservableProperty] private decimal _choiceSupplement;
    [ObservableProperty] private bool _choiceIsDefault;
    [ObservableProperty] private bool _choiceIsAvailable = true;
    [ObservableProperty] private IngredientOption? _choiceLinkedProduct;
    /// <summary>Déclinaison du produit lié ; vide = le produit de base lui-même.</summary>
    [ObservableProperty] private VariantOption? _choiceLinkedVariant;
    // L'identifiant de la déclinaison à retrouver lors du chargement du choix (affectation réordonnée).
    private int? _pendingLinkedVariantId;

    /// <summary>
    /// Quantity of the ingredient one choice consumes; sent as 0 when no ingredient is linked.
    /// </summary>
    [ObservableProperty] private decimal _choiceLinkedQuantity;

    /// <summary>
    /// Notified by hand after LinkedVariants is refilled.
    /// </summary>
    public bool HasLinkedVariants => LinkedVariants.Count > 0;

    /// <summary>Renseigne la liste des articles du stock possibles comme ingrédients (au premier chargement
    /// des groupes d'options).</summary>
    private async Task EnsureIngredientProductsAsync(AppDbContext db)
    {
        // Filled only once: products added or archived later are not reflected until a new view
        // model is built. When no product matches, the query runs again at each options load.
        if (IngredientProducts.Count > 0) return;
        // Only non-archived products of type "Stocke" without serial-number tracking qualify,
        // sorted by name.
        foreach (var product in await db.Products.AsNoTracking()
                     .Where(p => !p.IsArchived && p.ItemType == "Stocke" && !p.TracksSerialNumbers)
                     .OrderBy(p => p.Name).ToListAsync())
            IngredientProducts.Add(new IngredientOption(product));
    }

    /// <summary>
    /// Built in the same order as ExpiredLotPolicy.All, so an index in this array is also an index
    /// in that one.
    /// </summary>
    public string[] ExpiredPolicyLabels { get; } = ExpiredLotPolicy.All.Select(ExpiredLotPolicy.Label).ToArray();

    /// <summary>
    /// Both lot settings start from the values AppConfig holds when the view model is built; if the
    /// stored policy is not in ExpiredLotPolicy.All, IndexOf returns -1 and Math.Max falls back to
    /// the first policy.
    /// </summary>
    [ObservableProperty] private decimal _expiryAlertDaysSetting = AppConfig.ExpiryAlertDays;
    /// <summary>Index dans <see cref="ExpiredPolicyLabels"/>.</summary>
    [ObservableProperty] private int _expiredPolicyIndex = Math.Max(0, Array.IndexOf(ExpiredLotPolicy.All, AppConfig.ExpiredLotPolicy));

    [RelayCommand]
    private Task SaveLotSettingsAsync()
    {
        var days = (int)ExpiryAlertDaysSetting;
        // The clamp keeps any out-of-range index inside the policy array, so -1 maps to the first
        // policy.
        var policy = ExpiredLotPolicy.All[Math.Clamp(ExpiredPolicyIndex, 0, ExpiredLotPolicy.All.Length - 1)];
        return Run(async (db, user) =>
        {
            // Validated inside Run so that non-managers are refused first and the CatalogException
            // surfaces as an error status; 0 and 3650 days are both accepted.
            if (days is < 0 or > 3650) throw new CatalogException("L'alerte avant péremption se compte en jours (0 à 3650).");
            // Snapshot of the old values for the audit entry, taken before AppConfig is changed.
            var before = new { AppConfig.ExpiryAlertDays, AppConfig.ExpiredLotPolicy };
            AppConfig.ExpiryAlertDays = days;
            AppConfig.ExpiredLotPolicy = policy;
            // Invariant culture keeps the stored day count free of culture-specific formatting.
            AppConfig.SaveKeys(db, true,
                ("ExpiryAlertDays", days.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("ExpiredLotPolicy", policy));
            // The audit entry records both the old and the new settings along with the acting
            // user.
            AuditService.Log("Stock", "LOT_SETTINGS",
                $"Péremption : alerte {days} jours avant ; lot périmé à la vente : {ExpiredLotPolicy.Label(policy)}",
                "Settings", null, new { before, after = new { days, policy } }, user, db);
            // The lambda has no other await, so this await lets it keep Run's async signature.
            await Task.CompletedTask;
            return $"Réglages des lots enregistrés : alerte {days} jours avant la péremption, " +
                   $"vente d'un lot périmé : {ExpiredLotPolicy.Label(policy).ToLowerInvariant()}.";
        });
    }

    /// <summary>Groupes pré-remplis proposés selon les types d'activité cochés.</summary>
    public ObservableCollection<SelectableItem> ProposedOptionGroups { get; } = new();
    /// <summary>
    /// Notified by hand at the end of BuildOptionProposal.
    /// </summary>
    public bool HasProposedOptionGroups => ProposedOptionGroups.Count > 0;

    /// <summary>
    /// Last suggestions computed for the ticked activities; SelectedOptionSuggestions filters them
    /// by the ticked proposal rows.
    /// </summary>
    private List<OptionSuggestions.Suggestion> _optionSuggestions = new();
    /// <summary>
    /// Normalized names of existing option groups, used to mark suggestions that already exist.
    /// </summary>
    private HashSet<string> _existingOptionGroupKeys = new();

    /// <summary>
    /// With a context, refreshes the existing group names; with null it keeps the cached set, which
    /// LoadActivities refreshes. Every suggested group starts unticked.
    /// </summary>
    private void BuildOptionProposal(AppDbContext? db, IReadOnlyList<string> codes)
    {
        _existingOptionGroupKeys = db is not null
            ? db.OptionGroups.AsNoTracking().Select(g => g.NameKey).ToHashSet()
            : _existingOptionGroupKeys;
        _optionSuggestions = OptionSuggestions.For(codes);

        ProposedOptionGroups.Clear();
        foreach (var suggestion in _optionSuggestions)
        {
            // Compared by normalized name, so an existing group whose name differs only in the way
            // ProductCategory.Normalize removes counts as the same.
            var exists = _existingOptionGroupKeys.Contains(ProductCategory.Normalize(suggestion.Group));
            // For a new group, the description is the rule label of a throwaway OptionGroup built
            // with the suggestion's min and max.
            ProposedOptionGroups.Add(new SelectableItem(suggestion.Group,
                $"{suggestion.Group} : {string.Join(", ", suggestion.Choices)}",
                description: exists ? "existe déjà : les choix manquants seront ajoutés" : new OptionGroup { MinChoices = suggestion.Min, MaxChoices = suggestion.Max }.RuleLabel.ToLowerInvariant(),
                isChecked: false) { IsEnabled = CanManage });
        }
        OnPropertyChanged(nameof(HasProposedOptionGroups));
    }

    /// <summary>
    /// Links each suggestion to its row by group name, keeping only those whose row is ticked.
    /// </summary>
    private List<OptionSuggestions.Suggestion> SelectedOptionSuggestions() =>
        _optionSuggestions.Where(s => ProposedOptionGroups.Any(p => p.Key == s.Group && p.IsChecked)).ToList();

    /// <summary>
    /// Copies the group into the form (a null group gives 0 and 1), refills its choices and clears
    /// the choice selection, which belonged to the previous group.
    /// </summary>
    partial void OnSelectedGroupChanged(OptionGroup? value)
    {
        GroupName = value?.Name ?? string.Empty;
        GroupMin = value?.MinChoices ?? 0;
        GroupMax = value?.MaxChoices ?? 1;
        GroupChoices.Clear();
        foreach (var choice in value?.Choices ?? Enumerable.Empty<OptionChoice>())
            GroupChoices.Add(choice);
        SelectedChoice = null;
    }

    /// <summary>
    /// Copies the choice into the form. The pending variant id is stored before the ingredient is
    /// set, because the ingredient handler reads it to reselect the saved variant after refilling
    /// the variant list.
    /// </summary>
    partial void OnSelectedChoiceChanged(OptionChoice? value)
    {
        ChoiceName = value?.Name ?? string.Empty;
        ChoiceSupplement = value?.Supplement ?? 0;
        ChoiceIsDefault = value?.IsDefault ?? false;
        ChoiceIsAvailable = value?.IsAvailable ?? true;
        _pendingLinkedVariantId = value?.LinkedVariantId;
        // The linked product is looked up in IngredientProducts; a product outside that list
        // (archived, serial-tracked or not stocked) is shown as no ingredient.
        var linkedProduct = value?.LinkedProductId is { } productId
            ? IngredientProducts.FirstOrDefault(p => p.Id == productId)
            : null;
        // The same ingredient raises no change, so the variant is resolved directly in that case.
        if (EqualityComparer<IngredientOption?>.Default.Equals(ChoiceLinkedProduct, linkedProduct))
            OnChoiceLinkedProductChanged(linkedProduct);
        else
            ChoiceLinkedProduct = linkedProduct;
        // Set after the ingredient, so the stored quantity is what remains in the form.
        ChoiceLinkedQuantity = value?.LinkedQuantity ?? 0;
    }

    /// <summary>Quand un ingrédient est choisi, liste les déclinaisons saisies sur ce produit (ex. « Pâtes »)
    /// et retrouve celle d'un choix déjà enregistré ; sans ingrédient, il n'y a rien à choisir.</summary>
    partial void OnChoiceLinkedProductChanged(IngredientOption? value)
    {
        // The variant list is rebuilt on every ingredient change; a null ingredient or a product
        // without variants leaves it empty.
        LinkedVariants.Clear();
        if (value?.Product is { HasVariants: true })
        {
            // A separate short-lived context is opened here because this handler runs outside any
            // load.
            using var db = _newContext();
            // Only non-archived variants with a non-empty label are listed, by sort order and then
            // by id.
            foreach (var variant in db.ProductVariants.AsNoTracking()
                         .Where(v => v.ProductId == value.Id && !v.IsArchived && v.Libelle != "")
                         .OrderBy(v => v.SortOrder).ThenBy(v => v.Id).ToList())
                LinkedVariants.Add(new VariantOption(variant));
        }

        // Selects the saved variant if one is pending and still listed; otherwise null, which
        // means the base product itself. The pending id is then cleared so a manual ingredient
        // change later does not reuse it.
        ChoiceLinkedVariant = LinkedVariants.FirstOrDefault(v => v.Id == _pendingLinkedVariantId);
        _pendingLinkedVariantId = null;
        OnPropertyChanged(nameof(HasLinkedVariants));
    }

    /// <summary>
    /// Snapshot of the choice form passed to the service; without an ingredient the quantity is
    /// sent as 0 whatever the box holds.
    /// </summary>
    private OptionChoiceInput ChoiceInput() => new()
    {
        Name = ChoiceName,
        Supplement = ChoiceSupplement,
        IsDefault = ChoiceIsDefault,
        IsAvailable = ChoiceIsAvailable,
        LinkedProductId = ChoiceLinkedProduct?.Id,
        LinkedVariantId = ChoiceLinkedVariant?.Id,
        LinkedQuantity = ChoiceLinkedProduct is null ? 0 : ChoiceLinkedQuantity
    };

    [RelayCommand]
    private Task CreateGroupAsync()
    {
        var name = GroupName;
        // Min and max are truncated to int; their consistency is checked by the service.
        var min = (int)GroupMin;
        var max = (int)GroupMax;
        return Run(async (db, user) =>
        {
            var group = await OptionService.CreateGroupAsync(db, user, name, min, max);
            // Reloaded inside the action so the new group can be selected and then kept by Run's
            // reload.
            await LoadOptionsAsync(db);
            SelectedGroup = OptionGroups.FirstOrDefault(g => g.Id == group.Id);
            return $"Groupe « {group.Name} » créé ({group.RuleLabel}). Ajoutez maintenant ses choix.";
        });
    }

    [RelayCommand]
    private Task SaveGroupAsync()
    {
        if (SelectedGroup is null) return Task.CompletedTask;
        var id = SelectedGroup.Id;
        var name = GroupName;
        var min = (int)GroupMin;
        var max = (int)GroupMax;
        return Run(async (db, user) =>
        {
            // Updates the selected group with the form's name and limits.
            var group = await OptionService.UpdateGroupAsync(db, user, id, name, min, max);
            return $"Groupe « {group.Name} » enregistré.";
        });
    }

    [RelayCommand] private Task MoveGroupUpAsync() => MoveGroup(-1);
    [RelayCommand] private Task MoveGroupDownAsync() => MoveGroup(1);

    /// <summary>
    /// Moves the selected group in the display order using the -1 / +1 direction.
    /// </summary>
    private Task MoveGroup(int direction)
    {
        if (SelectedGroup is null) return Task.CompletedTask;
        var id = SelectedGroup.Id;
        return Run(async (db, user) =>
        {
            await OptionService.MoveGroupAsync(db, user, id, direction);
            return "Ordre des groupes enregistré.";
        });
    }

    [RelayCommand]
    private Task ToggleArchiveGroupAsync()
    {
        if (SelectedGroup is null) return Task.CompletedTask;
        var group = SelectedGroup;
        return Run(async (db, user) =>
        {
            // Toggles the group's archived state without confirmation; the message reads the
            // captured flag as the state before.
            await OptionService.SetGroupArchivedAsync(db, user, group.Id, !group.IsArchived);
            return group.IsArchived
                ? $"Groupe « {group.Name} » réactivé."
                : $"Groupe « {group.Name} » archivé : il n'est plus proposé à la vente (les ventes passées gardent leurs options).";
        });
    }

    [RelayCommand]
    private async Task DeleteGroupAsync()
    {
        if (SelectedGroup is null) return;
        var group = SelectedGroup;
        if (ConfirmAsync is not null &&
            !await ConfirmAsync($"Supprimer le groupe « {group.Name} » et ses {group.Choices.Count} choix ? " +
                                "Il sera retiré des articles qui l'utilisent."))
            return;
        await Run(async (db, user) =>
        {
            await OptionService.DeleteGroupAsync(db, user, group.Id);
            // Clearing the selection empties the group and choice forms before Run reloads, since
            // the deleted group cannot be reselected.
            SelectedGroup = null;
            return $"Groupe « {group.Name} » supprimé.";
        });
    }

    [RelayCommand]
    private Task AddChoiceAsync()
    {
        if (SelectedGroup is null)
        {
            Status("Choisissez d'abord un groupe.", error: true);
            return Task.CompletedTask;
        }
        // The group id and the choice form are captured before Run.
        var groupId = SelectedGroup.Id;
        var input = ChoiceInput();
        return Run(async (db, user) =>
        {
            var choice = await OptionService.AddChoiceAsync(db, user, groupId, input);
            await LoadOptionsAsync(db);
            // After the reload the new choice is selected from the refreshed GroupChoices, which
            // fills the choice form with its saved values.
            SelectedChoice = GroupChoices.FirstOrDefault(c => c.Id == choice.Id);
            return $"Choix « {choice.Name} » ajouté.";
        });
    }

    [RelayCommand]
    private Task SaveChoiceAsync()
    {
        if (SelectedChoice is null) return Task.CompletedTask;
        var id = SelectedChoice.Id;
        var input = ChoiceInput();
        return Run(async (db, user) =>
        {
            // Updates the selected choice with the current form snapshot.
            var choice = await OptionService.UpdateChoiceAsync(db, user, id, input);
            return $"Choix « {choice.Name} » enregistré (les ventes passées ne changent pas).";
        });
    }

    [RelayCommand] private Task MoveChoiceUpAsync() => MoveChoice(-1);
    [RelayCommand] private Task MoveChoiceDownAsync() => MoveChoice(1);

    /// <summary>
    /// Moves the selected choice within its group using the -1 / +1 direction.
    /// </summary>
    private Task MoveChoice(int direction)
    {
        if (SelectedChoice is null) return Task.CompletedTask;
        var id = SelectedChoice.Id;
        return Run(async (db, user) =>
        {
            await OptionService.MoveChoiceAsync(db, user, id, direction);
            return "Ordre des choix enregistré.";
        });
    }

    [RelayCommand]
    private Task ToggleChoiceAvailableAsync()
    {
        if (SelectedChoice is null) return Task.CompletedTask;
        var choice = SelectedChoice;
        return Run(async (db, user) =>
        {
            // Availability is a separate flag from archiving; the message reads the captured flag
            // as the state before the toggle.
            await OptionService.SetChoiceAvailableAsync(db, user, choice.Id, !choice.IsAvailable);
            return choice.IsAvailable
                ? $"« {choice.Name} » est indisponible aujourd'hui : il est grisé à la vente."
                : $"« {choice.Name} » est de nouveau disponible.";
        });
    }

    [RelayCommand]
    private Task ToggleArchiveChoiceAsync()
    {
        if (SelectedChoice is null) return Task.CompletedTask;
        var choice = SelectedChoice;
        return Run(async (db, user) =>
        {
            // Toggles the choice's archived state without confirmation.
            await OptionService.SetChoiceArchivedAsync(db, user, choice.Id, !choice.IsArchived);
            return choice.IsArchived ? $"Choix « {choice.Name} » réactivé." : $"Choix « {choice.Name} » archivé.";
        });
    }

    [RelayCommand]
    private async Task DeleteChoiceAsync()
    {
        if (SelectedChoice is null) return;
        var choice = SelectedChoice;
        if (ConfirmAsync is not null && !await ConfirmAsync($"Supprimer le choix « {choice.Name} » ?"))
            return;
        await Run(async (db, user) =>
        {
            await OptionService.DeleteChoiceAsync(db, user, choice.Id);
            // Clears the choice form before Run's reload, since the deleted choice cannot be
            // reselected.
            SelectedChoice = null;
            return $"Choix « {choice.Name} » supprimé.";
        });
    }

    [RelayCommand]
    private void ClearChoiceLink()
    {
        // Only changes the form; the link is removed from the database when the choice is saved.
        // Clearing the ingredient also empties the variant list through its change handler.
        ChoiceLinkedProduct = null;
        ChoiceLinkedQuantity = 0;
    }

    private async Task ReloadOptionsAsync()
    {
        await using var db = _newContext();
        await LoadOptionsAsync(db);
    }

    /// <summary>
    /// Toggling the archived-groups filter reloads the list; the returned task is discarded.
    /// </summary>
    partial void OnShowArchivedGroupsChanged(bool value) => _ = ReloadOptionsAsync();

    /// <summary>
    /// Captures the group and choice ids, makes sure the ingredient list exists so a restored
    /// choice can find its linked product, then rebuilds the groups. Restoring the group refills
    /// GroupChoices and clears the choice, so the choice is restored afterwards from the new list.
    /// </summary>
    private async Task LoadOptionsAsync(AppDbContext db)
    {
        var groupId = SelectedGroup?.Id;
        var choiceId = SelectedChoice?.Id;
        await EnsureIngredientProductsAsync(db);
        OptionGroups.Clear();
        // Archived groups are always fetched and then filtered in memory by ShowArchivedGroups.
        foreach (var group in await OptionService.GetGroupsAsync(db, includeArchived: true))
            if (ShowArchivedGroups || !group.IsArchived)
                OptionGroups.Add(group);
        SelectedGroup = OptionGroups.FirstOrDefault(g => g.Id == groupId);
        SelectedChoice = GroupChoices.FirstOrDefault(c => c.Id == choiceId);
        OnPropertyChanged(nameof(OptionGroupsSummary));
    }

    /// <summary>
    /// Starts true, so archived groups are listed by default.
    /// </summary>
    [ObservableProperty] private bool _showArchivedGroups = true;

    public bool HasSelectedGroup => SelectedGroup != null;
    public bool HasSelectedChoice => SelectedChoice != null;
    public string GroupArchiveLabel => SelectedGroup?.IsArchived == true ? "Réactiver le groupe" : "Archiver le groupe";
    public string ChoiceArchiveLabel => SelectedChoice?.IsArchived == true ? "Réactiver le choix" : "Archiver le choix";
    /// <summary>
    /// The label offers to restore availability only when the selected choice is marked
    /// unavailable.
    /// </summary>
    public string ChoiceAvailabilityLabel => SelectedChoice?.IsAvailable == false ? "Remettre disponible" : "Indisponible aujourd'hui";
    public string OptionGroupsSummary => OptionGroups.Count == 0
        ? "Aucun groupe d'options : créez-en un (ex. Sauce, Cuisson, Suppléments)."
        : $"{OptionGroups.Count(g => !g.IsArchived):N0} groupe(s) actif(s)";

    /// <summary>Champs affichés dans la fiche article (cases à cocher).</summary>
    public ObservableCollection<SelectableItem> Fields { get; } = new();

    /// <summary>
    /// One checkbox per field code, ticked when the stored settings show it; the boxes are disabled
    /// for read-only profiles.
    /// </summary>
    private void LoadFields(AppDbContext db)
    {
        var settings = CatalogSettings.Load(db);
        Fields.Clear();
        foreach (var code in CatalogFields.All)
            Fields.Add(new SelectableItem(code, CatalogFields.Label(code), null, settings.IsVisible(code)) { IsEnabled = CanManage });
    }

    [RelayCommand]
    private async Task SaveFieldsAsync()
    {
        // Sends the keys of the ticked fields; Run does not reload Fields, since the boxes already
        // show the saved state.
        var visible = Fields.Where(f => f.IsChecked).Select(f => f.Key).ToList();
        await Run(async (db, user) =>
        {
            await CatalogService.SaveVisibleFieldsAsync(db, user, visible);
            return "Champs de la fiche article enregistrés. Les données déjà saisies dans un champ masqué sont conservées.";
        });
    }

    // =====================================================================
    // Types d'activité
    // =====================================================================

    public ObservableCollection<SelectableItem> Activities { get; } = new();
    public ObservableCollection<SelectableItem> ProposedCategories { get; } = new();
    public ObservableCollection<SelectableItem> ProposedUnits { get; } = new();
    public ObservableCollection<SelectableItem> ProposedFields { get; } = new();
    public ObservableCollection<SelectableItem> ProposedAttributes { get; } = new();

    /// <summary>
    /// Attribute suggestions with their values for the ticked activities; ApplyTemplateAsync keeps
    /// those whose proposal row is ticked.
    /// </summary>
    private List<(string Attribute, List<string> Values)> _attributeSuggestions = new();
    private HashSet<string> _existingAttributeKeys = new();

    /// <summary>
    /// When false, the template is applied without changing the visible fields (VisibleFields is
    /// sent as null).
    /// </summary>
    [ObservableProperty] private bool _applyFields = true;
    /// <summary>
    /// True once at least one activity type is ticked.
    /// </summary>
    [ObservableProperty] private bool _hasProposal;

    /// <summary>
    /// Normalized names already in the database, read in LoadActivities so the proposal can mark
    /// what already exists.
    /// </summary>
    private HashSet<string> _existingCategoryKeys = new();
    private HashSet<string> _existingUnitKeys = new();

    /// <summary>
    /// Reads the saved activity types and the existing category, unit, attribute and option group
    /// names, then rebuilds the activity checkboxes. Each box rebuilds the whole proposal when it
    /// changes, and the proposal is built once at the end.
    /// </summary>
    private void LoadActivities(AppDbContext db)
    {
        var settings = CatalogSettings.Load(db);
        _existingCategoryKeys = db.ProductCategories.AsNoTracking().Select(c => c.NameKey).ToHashSet();
        _existingUnitKeys = db.ProductUnits.AsNoTracking().Select(u => u.NameKey).ToHashSet();
        _existingAttributeKeys = db.ProductAttributes.AsNoTracking().Select(a => a.NameKey).ToHashSet();
        _existingOptionGroupKeys = db.OptionGroups.AsNoTracking().Select(g => g.NameKey).ToHashSet();

        Activities.Clear();
        foreach (var template in ActivityTemplate.All)
        {
            var item = new SelectableItem(template.Code, template.Label, template.Description,
                isChecked: settings.ActivityTypes.Contains(template.Code)) { IsEnabled = CanManage };
            item.Changed += BuildProposal;
            Activities.Add(item);
        }
        BuildProposal();
    }

    /// <summary>
    /// Rebuilds every proposal list from the ticked activity codes using only cached name sets, so
    /// it runs on each checkbox change without querying the database.
    /// </summary>
    private void BuildProposal()
    {
        var codes = Activities.Where(a => a.IsChecked).Select(a => a.Key).ToList();
        var proposal = CatalogService.BuildProposal(codes);

        ProposedCategories.Clear();
        foreach (var path in proposal.Categories)
        {
            // Category paths use '>' between levels and only the last segment is compared, so
            // "Boissons>Sodas" counts as present when any category is named "Sodas". Present
            // categories are unticked and disabled.
            var exists = _existingCategoryKeys.Contains(ProductCategory.Normalize(path.Split('>').Last()));
            ProposedCategories.Add(new SelectableItem(path, path, description: exists ? "déjà présente" : null,
                isChecked: !exists) { IsEnabled = CanManage && !exists });
        }

        ProposedUnits.Clear();
        foreach (var unit in proposal.Units)
        {
            var exists = _existingUnitKeys.Contains(ProductCategory.Normalize(unit));
            // Units are all ticked, but present ones are disabled, and ApplyTemplateAsync only
            // sends enabled rows, so they are not created again.
            ProposedUnits.Add(new SelectableItem(unit, unit, description: exists ? "déjà présente" : null,
                isChecked: true) { IsEnabled = CanManage && !exists });
        }

        _attributeSuggestions = AttributeSuggestions.For(codes);
        ProposedAttributes.Clear();
        foreach (var (attribute, values) in _attributeSuggestions)
        {
            // A present attribute stays enabled but starts unticked; ticking it adds the missing
            // values to the existing attribute.
            var exists = _existingAttributeKeys.Contains(ProductCategory.Normalize(attribute));
            ProposedAttributes.Add(new SelectableItem(attribute, $"{attribute} : {string.Join(", ", values)}",
                description: exists ? "existe déjà : les valeurs manquantes seront ajoutées" : null,
                isChecked: !exists) { IsEnabled = CanManage });
        }

        ProposedFields.Clear();
        foreach (var field in CatalogFields.All)
            ProposedFields.Add(new SelectableItem(field, CatalogFields.Label(field), description: null,
                isChecked: proposal.Fields.Contains(field)) { IsEnabled = CanManage });

        // Null keeps the option-group names cached by LoadActivities instead of querying again.
        BuildOptionProposal(null, codes);

        HasProposal = codes.Count > 0;
    }

    [RelayCommand]
    private async Task ApplyTemplateAsync()
    {
        // Categories and units are filtered on IsEnabled as well, which drops those already
        // present even if ticked.
        var selection = new TemplateSelection
        {
            ActivityCodes = Activities.Where(a => a.IsChecked).Select(a => a.Key).ToList(),
            Categories = ProposedCategories.Where(c => c.IsChecked && c.IsEnabled).Select(c => c.Key).ToList(),
            Units = ProposedUnits.Where(u => u.IsChecked && u.IsEnabled).Select(u => u.Key).ToList(),
            VisibleFields = ApplyFields ? ProposedFields.Where(f => f.IsChecked).Select(f => f.Key).ToList() : null,
            Attributes = _attributeSuggestions
                .Where(a => ProposedAttributes.Any(p => p.Key == a.Attribute && p.IsChecked))
                .ToList(),
            OptionGroups = SelectedOptionSuggestions()
        };

        // The template needs at least one activity type; the check runs before Run, so no
        // permission message is shown in that case.
        if (selection.ActivityCodes.Count == 0)
        {
            Status("Cochez au moins un type d'activité.", error: true);
            return;
        }

        await Run(async (db, user) =>
        {
            var result = await CatalogService.ApplyTemplateAsync(db, user, selection);
            // Run does not reload fields or activities, so they are reloaded here on the same
            // context; this also refreshes the cached names so new items now show as present.
            LoadFields(db);
            LoadActivities(db);
            return $"Type d'activité enregistré : {result.Summary}";
        });
    }
}
