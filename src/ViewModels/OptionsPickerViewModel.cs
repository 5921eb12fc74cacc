/*
 * Lets the user pick a product's options before a sale line is made. Each OptionGroup is wrapped
 * in an OptionGroupView, and each of its choices in an OptionChoiceView that points back to its
 * group. The constructor preselects choices, either from the given ids or from each choice's
 * default, and trims each group to its MaxChoices. Toggle applies the per-group rules and
 * refreshes the price total. Confirm checks every group's MinChoices and, once all pass, raises
 * Confirmed with the snapshot built by Selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Un choix dans le sélecteur (flat).</summary>
public partial class OptionChoiceView : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public OptionChoiceView(OptionGroupView group, OptionChoice choice)
    {
        Group = group;
        Choice = choice;
    }

    public OptionGroupView Group { get; }
    public OptionChoice Choice { get; }

    public string Name => Choice.Name;

    /// <summary>
    /// Uses N0, a whole number with the current culture's separators, so a supplement of 500 gives
    /// "+500 FCFA". A supplement of zero or below shows nothing.
    /// </summary>
    public string SupplementText => Choice.Supplement > 0m ? $"+{Choice.Supplement:N0} FCFA" : string.Empty;

    public bool HasSupplement => Choice.Supplement > 0m;

    public bool IsAvailable => Choice.IsAvailable;

    public string AvailabilityText => Choice.IsAvailable ? string.Empty : "Indisponible";

    public double Opacity => IsAvailable ? 1.0 : 0.45;

    /// <summary>
    /// Selection wins over availability, so a selected choice is blue even if it is marked
    /// unavailable.
    /// </summary>
    public string Background => IsSelected ? "#0066FF" : IsAvailable ? "#FFFFFF" : "#F1F5F9";

    public string Foreground => IsSelected ? "#FFFFFF" : "#0F172A";

    public string SubForeground => IsSelected ? "#DBEAFE" : "#0066FF";

    public string Border => IsSelected ? "#0066FF" : "#CBD5E1";

    /// <summary>
    /// The colour properties are computed from IsSelected, so the generated setter alone would not
    /// refresh their bindings.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(Background));
        OnPropertyChanged(nameof(Foreground));
        OnPropertyChanged(nameof(SubForeground));
        OnPropertyChanged(nameof(Border));
    }
}

/// <summary>Un groupe d'options — flat, les choix sont de simples boutons.</summary>
public partial class OptionGroupView : ObservableObject
{
    public ObservableCollection<OptionChoiceView> Choices { get; } = new();

    [ObservableProperty] private string _error = string.Empty;

    public OptionGroupView(OptionGroup group)
    {
        Group = group;
        // Each choice keeps this group as its parent, which Toggle needs in order to apply the
        // group's limits.
        foreach (var c in group.Choices) Choices.Add(new OptionChoiceView(this, c));
    }

    public OptionGroup Group { get; }

    public string Name => Group.Name;

    public string RuleLabel => Group.RuleLabel;

    public bool IsRequired => Group.IsRequired;

    /// <summary>
    /// Counted afresh on every read and not notified on its own, so Refresh must follow any change
    /// to the selection.
    /// </summary>
    public int SelectedCount => Choices.Count(c => c.IsSelected);

    /// <summary>
    /// With MinChoices 0 the group is always complete. With MinChoices 2 and one choice selected,
    /// it is not.
    /// </summary>
    public bool IsComplete => SelectedCount >= Group.MinChoices;

    public bool HasError => Error.Length > 0;

    internal void Refresh()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsComplete));
    }

    partial void OnErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }
}

public partial class OptionsPickerViewModel : ViewModelBase
{
    public ObservableCollection<OptionGroupView> Groups { get; } = new();

    [ObservableProperty] private string _errorMessage = string.Empty;

    public OptionsPickerViewModel(string title, decimal basePrice,
        IEnumerable<OptionGroup> groups, IEnumerable<int>? preselected = null)
    {
        Title = title;
        BasePrice = basePrice;
        // A null argument means each choice's IsDefault decides. An empty list gives an empty set,
        // so nothing is preselected.
        var pre = preselected?.ToHashSet();
        foreach (var g in groups)
        {
            var gv = new OptionGroupView(g);
            // Unavailable choices are never preselected, whether they were listed or are defaults.
            foreach (var c in gv.Choices)
                c.IsSelected = c.IsAvailable && (pre?.Contains(c.Choice.Id) ?? c.Choice.IsDefault);
            // Si plus de choix sont pré-sélectionnés que le groupe n'en permet, on ne garde que les premiers.
            foreach (var extra in gv.Choices.Where(c => c.IsSelected).Skip(g.MaxChoices).ToList())
                extra.IsSelected = false;
            Groups.Add(gv);
        }
    }

    public string Title { get; }

    public decimal BasePrice { get; }

    /// <summary>
    /// Summed from every selected choice in every group at each read. Toggle raises its change
    /// notification.
    /// </summary>
    public decimal Supplements => Groups.SelectMany(g => g.Choices)
        .Where(c => c.IsSelected).Sum(c => c.Choice.Supplement);

    /// <summary>
    /// With a base of 2000 and supplements of 500, the total shows 2500, followed by the supplement
    /// part. The supplement part is left out when it is zero.
    /// </summary>
    public string TotalText => $"Prix unitaire : {AppConfig.FormatAmount(BasePrice + Supplements)}" +
                               (Supplements > 0 ? $" (dont suppléments {AppConfig.FormatAmount(Supplements)})" : string.Empty);

    /// <summary>Appelé quand l'utilisateur valide une sélection complète.</summary>
    public event Action<List<SaleOptionInput>>? Confirmed;

    [RelayCommand]
    private void Toggle(OptionChoiceView? choice)
    {
        // Clicks on unavailable choices are ignored. Otherwise old messages are cleared first, so
        // only this click's outcome is shown.
        if (choice is null || !choice.IsAvailable) return;
        var group = choice.Group;
        group.Error = string.Empty;
        ErrorMessage = string.Empty;

        // Branch order matters: a selected choice can always be cleared, even when the group is
        // over its minimum. When MaxChoices is 1 the choice replaces the current one. At the
        // limit, for example MaxChoices 2 with 2 already selected, a third click only sets the
        // error and changes nothing.
        if (choice.IsSelected)
        {
            choice.IsSelected = false; // on peut toujours décocher un choix
        }
        else if (group.Group.MaxChoices == 1)
        {
            foreach (var c in group.Choices) c.IsSelected = false; // choix unique -> radio
            choice.IsSelected = true;
        }
        else if (group.SelectedCount >= group.Group.MaxChoices)
        {
            group.Error = $"{group.Group.MaxChoices} choix au plus pour « {group.Name} ».";
        }
        else
        {
            choice.IsSelected = true;
        }

        // Runs after every branch, including the error one, so counts and totals stay in step with
        // the choices.
        group.Refresh();
        OnPropertyChanged(nameof(Supplements));
        OnPropertyChanged(nameof(TotalText));
    }

    [RelayCommand]
    private void Confirm()
    {
        // Contrôle de tous les groupes (on n'arrête pas au premier pour tout montrer d'un coup)
        var incomplete = Groups.Where(g => !g.IsComplete).ToList();
        // Each group's message is reset or set, so a group fixed since the last try loses its old
        // error. Singular wording is used when MinChoices is 1.
        foreach (var g in Groups)
            g.Error = g.IsComplete ? string.Empty
                : g.Group.MinChoices == 1 ? $"Choisissez « {g.Name} »." : $"Choisissez au moins {g.Group.MinChoices} « {g.Name} ».";

        if (incomplete.Count > 0)
        {
            // One missing group names it alone; several are joined with commas in group order.
            ErrorMessage = incomplete.Count == 1
                ? $"Choix obligatoire : {incomplete[0].Name}."
                : "Choix obligatoires : " + string.Join(", ", incomplete.Select(g => g.Name)) + ".";
            return;
        }
        // MaxChoices is not checked again here, because the constructor's trimming and Toggle
        // already keep each group within it.
        Confirmed?.Invoke(Selected());
    }

    /// <summary>
    /// Flattens the selected choices in group order and copies names and supplement into each
    /// input.
    /// </summary>
    public List<SaleOptionInput> Selected() => Groups.SelectMany(g => g.Choices
        .Where(c => c.IsSelected).Select(c => new SaleOptionInput
        {
            ChoiceId = c.Choice.Id,
            GroupId = g.Group.Id,
            GroupName = g.Name, // gelé : L'évolution du catalogue n'altère pas la vente
            ChoiceName = c.Name,
            Supplement = c.Choice.Supplement,
        })).ToList();

    // ------------------------------------------------------------------ chargement

    public static async Task<List<OptionGroup>> LoadGroupsAsync(int productId)
    {
        // A new context for each call, disposed once the query finishes.
        await using var db = new AppDbContext();
        return await OptionService.GetProductGroupsAsync(db, productId);
    }
}
