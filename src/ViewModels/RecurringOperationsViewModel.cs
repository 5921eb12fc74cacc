/*
 * Lists the recurring operations and mirrors the selected one into editable fields. SaveAsync and
 * DeleteAsync then send those fields to MiscOperationQueryService along with the session user.
 * After either call the list is reloaded, and the same record is selected again by Id. Edits
 * change only Actif, MontantText and DateFin, not the item itself, until they are saved. Saving or
 * deleting does nothing when nothing is selected or nobody is logged in.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Écran Répétitions périodiques : suspendre/reprendre et modifier les répétitions
/// (montant TTC, fin).</summary>
public partial class RecurringOperationsViewModel : ViewModelBase
{
    public ObservableCollection<RecurringOperation> Items { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private RecurringOperation? _selected;

    [ObservableProperty]
    private bool _actif;

    /// <summary>Montant TTC de la répétition, formaté fr-FR.</summary>
    [ObservableProperty]
    private string _montantText = string.Empty;

    [ObservableProperty]
    private DateTime? _dateFin;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isError;

    /// <summary>Confirmation.</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public bool HasSelection => Selected is not null;
    /// <summary>
    /// Computed on demand, so its change notification comes only from the explicit call at the end
    /// of LoadAsync.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    public async Task LoadAsync()
    {
        // The Id is taken before the list is rebuilt with freshly fetched objects, so the same
        // record can be found again afterwards.
        var keep = Selected?.Id;
        Items.Clear();
        foreach (var recurrence in await MiscOperationQueryService.GetRecurrencesAsync()) Items.Add(recurrence);
        // If the previous record is gone, the first item is selected, or null when the list is
        // empty. For example, keep = 7 with no row 7 left selects the first row.
        Selected = Items.FirstOrDefault(r => r.Id == keep) ?? Items.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnSelectedChanged(RecurringOperation? value)
    {
        // When nothing is selected, the edit fields keep their last values.
        if (value is null) return;
        Actif = value.Actif;
        // The amount is shown with its cents, if any, and French grouping, e.g. 12345.6
        // becomes "12 345,6" and 12346 stays "12 346".
        MontantText = value.MontantTTC.ToString("#,##0.##", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        DateFin = value.DateFin;
    }

    /// <summary>Suspend ou reprend la répétition ; montant TTC et fin s'enregistrent aussi.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        var user = CurrentSession.CurrentUser;
        // Returns silently, without setting any message.
        if (Selected is null || user is null) return;
        try
        {
            await MiscOperationQueryService.UpdateRecurrenceAsync(
                Selected.Id, Actif, MiscOperationFormViewModel.ParseAmount(MontantText), DateFin, user);
            // Reloading sets Selected again, which runs OnSelectedChanged and replaces the edit
            // fields with the values now stored.
            await LoadAsync();
            Message = "Répétition enregistrée.";
            IsError = false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            Message = exception.Message;
            IsError = true;
        }
    }

    /// <summary>Supprime la répétition après confirmation ; les opérations déjà créées restent.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        var user = CurrentSession.CurrentUser;
        if (Selected is null || user is null) return;
        // Without a ConfirmAsync handler, the deletion goes ahead without asking.
        if (ConfirmAsync is not null
            && !await ConfirmAsync($"Supprimer la répétition « {Selected.Libelle} » ? Les opérations déjà créées sont conservées."))
            return;
        try
        {
            await MiscOperationQueryService.DeleteRecurrenceAsync(Selected.Id, user);
            // Once the row is deleted, the reload falls back to the first remaining item.
            await LoadAsync();
            Message = "Répétition supprimée.";
            IsError = false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            Message = exception.Message;
            IsError = true;
        }
    }
}
