using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// ViewModel de l'éditeur de catégorie (création et édition).
/// Le « Parent » proposé ne contient que les catégories principales (celles
/// sans parent) : on ne crée pas de sous-niveaux. Une catégorie système
/// n'accepte plus de changement de parent.
/// </summary>
public partial class CategoryEditViewModel : ViewModelBase
{
    /// <summary>Valeur sentinelle d'une catégorie sans parent.</summary>
    public const string NoParent = "(aucune : catégorie principale)";

    /// <summary>Valeur sentinelle d'une catégorie sans TVA : le produit s'en
    /// remet alors à la TVA par défaut.</summary>
    public const string NoTva = "(aucun)";

    private readonly int? _editingId;
    private readonly Func<AppDbContext> _newContext;
    private readonly User? _user;
    private readonly int? _initialParentId;

    public ObservableCollection<ChoiceOption> Parents { get; } = new();

    /// <summary>TVA proposées : taux usuels, complétés au besoin par celui de
    /// la catégorie éditée.</summary>
    public ObservableCollection<string> TvaChoices { get; } = new();

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _referencePrefix = string.Empty;
    [ObservableProperty] private ChoiceOption? _selectedParent;
    [ObservableProperty] private string _selectedTva = NoTva;
    [ObservableProperty] private bool _isSystem;

    /// <summary>Message d'erreur de la saisie.</summary>
    [ObservableProperty] private string _errorMessage = string.Empty;

    public CategoryEditViewModel(int? editingId, Func<AppDbContext>? contextFactory = null, User? currentUser = null,
                                 int? parentId = null)
    {
        _editingId = editingId;
        _newContext = contextFactory ?? (() => new AppDbContext());
        _user = currentUser;
        _initialParentId = parentId;

        TvaChoices.Add(NoTva);
        foreach (var rate in new[] { "0", "5,5", "10", "18", "19,25", "20" })
        {
            TvaChoices.Add($"{rate} %");
        }
        _selectedTva = NoTva;
    }

    public bool IsEditing => _editingId.HasValue;

    public string Title => IsEditing ? "Modifier la catégorie" : "Nouvelle catégorie";

    /// <summary>Une catégorie système ne peut pas être rangée sous une autre
    /// — elle reste une « catégorie principale » du catalogue fourni.</summary>
    public bool CanChangeParent => !IsSystem;

    /// <summary>Chargement des catégories parentes envisageables et, en
    /// édition, de la catégorie ciblée.</summary>
    public async Task LoadAsync()
    {
        await using var db = _newContext();
        var all = await CatalogService.GetCategoriesAsync(db, includeArchived: true);
        Parents.Clear();
        Parents.Add(new ChoiceOption(string.Empty, NoParent));
        // Only active top-level categories are offered, plus the edited category's current parent
        // even if archived, and the edited category is excluded so it can never be chosen as its
        // own parent.
        var editedParentId = all.FirstOrDefault(c => c.Id == _editingId)?.ParentId;
        foreach (var category in all.Where(c => c.ParentId == null && (!c.IsArchived || c.Id == editedParentId)
                                                && c.Id != _editingId))
        {
            Parents.Add(new ChoiceOption(category.Id.ToString(), category.Name));
        }

        // In creation mode there is no current category, so name, prefix and VAT keep their
        // defaults.
        var current = _editingId is { } id ? all.FirstOrDefault(c => c.Id == id) : null;
        if (current != null)
        {
            Name = current.Name;
            ReferencePrefix = current.ReferencePrefix ?? string.Empty;
            IsSystem = current.IsSystem;
            // A stored rate missing from the usual list is appended to the choices, so the combo
            // box can still show it instead of falling back to none.
            SelectedTva = current.DefaultTvaRate is { } rate
                ? TvaChoices.FirstOrDefault(t => ParseTva(t) == rate) ?? AddTva(rate)
                : NoTva;
        }

        // Parent : celui de la catégorie éditée, sinon celui d'où l'on crée.
        int? parentId = current?.ParentId ?? _initialParentId;
        // Parent ids are matched as strings against the option values; an unknown parent, or an
        // archived one other than the edited category's own, falls back to the "no parent" entry
        // at index 0.
        SelectedParent = Parents.FirstOrDefault(p =>
            p.Value == (parentId?.ToString() ?? string.Empty)) ?? Parents[0];

        // IsSystem is set by the load above, and CanChangeParent derives from it without its own
        // notification, so the view is told explicitly.
        OnPropertyChanged(nameof(CanChangeParent));
    }

    /// <summary>Ajoute un taux de TVA au menu déroulant (libellé « 12,5 % »
    /// par exemple).</summary>
    private string AddTva(decimal rate)
    {
        // French formatting gives a comma decimal, e.g. 12.5 becomes "12,5 %", which ParseTva
        // reads back as 12.5.
        var label = rate.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR")) + " %";
        TvaChoices.Add(label);
        return label;
    }

    /// <summary>Convertit le libellé du menu déroulant en taux. <c>null</c>
    /// pour « (aucun) » ou un libellé illisible : le produit suit le taux
    /// par défaut.</summary>
    public static decimal? ParseTva(string? label)
    {
        if (string.IsNullOrWhiteSpace(label) || label == NoTva)
        {
            return null;
        }
        // Both "5,5 %" and "5.5 %" become "5.5" before an invariant parse, so the label's decimal
        // separator does not matter.
        var normalized = label.Replace("%", string.Empty).Trim().Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var rate)
            ? rate
            : null;
    }

    /// <summary>Raised when the dialogue must close. Parameter : id of the
    /// saved category, or null when cancelled.</summary>
    public event Action<int?>? RequestClose;

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = string.Empty;

        // A user passed to the constructor takes precedence over the session, so the dialogue can
        // be driven without a global session.
        var user = _user ?? CurrentSession.CurrentUser;
        if (user == null)
        {
            ErrorMessage = "Session expirée : reconnectez-vous.";
            return;
        }

        try
        {
            await using var db = _newContext();
            var input = new CategoryInput
            {
                Name = Name,
                ParentId = int.TryParse(SelectedParent?.Value, out var p) ? p : null,
                DefaultTvaRate = ParseTva(SelectedTva),
                ReferencePrefix = ReferencePrefix
            };
            var result = _editingId is { } id
                ? await CatalogService.UpdateCategoryAsync(db, user, id, input)
                : await CatalogService.CreateCategoryAsync(db, user, input);
            RequestClose?.Invoke(result.Id);
        }
        catch (Exception ex) when (ex is CatalogException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CategoryEditViewModel.Save");
            ErrorMessage = $"La catégorie n'a pas pu être enregistrée : {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(null);
}
