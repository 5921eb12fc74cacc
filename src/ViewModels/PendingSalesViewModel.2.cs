/*
 * Lists the sales saved as drafts so the user can resume one at the till or delete it.
 * LoadDraftsAsync fills DraftSales from the database service and updates HasNoDrafts. Deleting a
 * draft reloads the list and reports the draft's id in StatusMessage. Resuming navigates to
 * PosView with the draft id.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;
using System;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class PendingSalesViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _hasNoDrafts = true;

    public ObservableCollection<Sale> DraftSales { get; } = new();

    [ObservableProperty]
    private Sale? _selectedSale;

    public IRelayCommand<Sale?> ResumeSaleCommand { get; }
    public IAsyncRelayCommand<Sale?> DeleteDraftCommand { get; }
    public IRelayCommand CloseCommand { get; }

    public PendingSalesViewModel()
    {
        ResumeSaleCommand = new RelayCommand<Sale?>(ResumeSale);
        DeleteDraftCommand = new AsyncRelayCommand<Sale?>(DeleteDraftAsync);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
    }

    public async Task LoadDraftsAsync()
    {
        // The list is cleared before the await, so it is empty until the query returns. Repeated
        // calls do not duplicate entries.
        DraftSales.Clear();
        var drafts = await App.DbService.GetDraftSalesAsync();
        foreach (var draft in drafts)
        {
            DraftSales.Add(draft);
        }
        HasNoDrafts = DraftSales.Count == 0;
    }

    private void ResumeSale(Sale? draft)
    {
        // A null draft is ignored. Otherwise only the integer id is passed to PosView, which looks
        // the sale up itself.
        if (draft == null) return;

        // Passer l'ID du brouillon à la caisse via la NavigationService
        // On envoie directement l'ID (int) pour simplifier le lookup
        NavigationService.NavigateTo(typeof(PosView), draft.Id);
    }

    private async Task DeleteDraftAsync(Sale? draft)
    {
        if (draft == null) return;

        // The list is reloaded from the database rather than by removing the item locally, so it
        // reflects what the store actually holds.
        await App.DbService.DeleteDraftSaleAsync(draft);
        await LoadDraftsAsync();
        // If the translation is missing, a French format is used. The id shown comes from the
        // draft object passed in.
        StatusMessage = string.Format(TranslationService.GetString("DraftDeleted", TranslationService.CurrentCulture) ?? "Brouillon repris/supprimé : {0}", draft.Id);
    }
}
