/*
 * Adds the stock screen's product commands (edit, serial numbers, delete), a PDF export command
 * and a full reload. Each product command uses the selected row when it is called without an item.
 * Dialogs and confirmations run only when their delegate has been assigned. After a change, every
 * panel is reloaded and then RequestReloadAction is invoked so outside listeners can refresh as
 * well.
 */
using System;
using System.Buffers.Text;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using CommunityToolkit.Mvvm.Messaging;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockViewModel : ViewModelBase
    {

        [RelayCommand]
        private async Task EditProduct(ProductStockItemViewModel item)
        {
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            if (ShowEditProductDialogAsync != null)
            {
                // Reloads only when the dialog returns true, so cancelling an edit leaves the
                // loaded data untouched.
                if (await ShowEditProductDialogAsync(item.Product))
                {
                    await ReloadAllAsync();
                    RequestReloadAction?.Invoke();
                }
            }
        }

        [RelayCommand]
        private async Task OpenSerialNumbers(ProductStockItemViewModel item)
        {
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            if (ShowSerialNumbersDialogAsync != null)
            {
                // Unlike editing, this reloads after the dialog closes whatever happened in it,
                // since the dialog returns no result.
                await ShowSerialNumbersDialogAsync(item.Product);
                await ReloadAllAsync();
                RequestReloadAction?.Invoke();
            }
        }
        [RelayCommand]
        private async Task DeleteProduct(ProductStockItemViewModel item)
        {
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            // When no ConfirmAsync is assigned, deletion goes ahead without asking.
            if (ConfirmAsync != null && !await ConfirmAsync($"Êtes-vous sûr de vouloir supprimer définitivement le produit « {item.Name} » ({item.Reference}) ?"))
            {
                return;
            }
            try
            {
                User currentUser = CurrentSession.CurrentUser;
                // A missing session user is rejected too; the thrown exception is caught below and
                // shown as a message rather than escaping the command.
                if (currentUser == null || !ProductService.CanEdit(currentUser))
                {
                    throw new UnauthorizedAccessException("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
                }
                using AppDbContext db = new AppDbContext();
                await ProductService.DeleteAsync(db, currentUser, item.Id);
                await ReloadAllAsync();
                RequestReloadAction?.Invoke();
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Le produit « " + item.Name + " » a été supprimé.");
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    string message;
                    // These two exception types are shown unchanged, and any other gets a prefix;
                    // if ShowMessageAsync is null the error is dropped silently.
                    if (ex is InvalidOperationException || ex is UnauthorizedAccessException)
                    {
                        message = ex.Message;
                    }
                    else
                    {
                        message = "Impossible de supprimer ce produit : " + ex.Message;
                    }
                    await ShowMessageAsync(message);
                }
            }
        }

        [RelayCommand]
        private async Task ExportPdf()
        {
            // Does nothing when no export delegate is assigned.
            if (ExportStockPdfAsync != null)
            {
                await ExportStockPdfAsync();
            }
        }
        public async Task ReloadAllAsync()
        {
            // Each loader is awaited before the next starts, so an exception in one skips all the
            // loaders after it.
            await LoadFilterOptionsAsync();
            await LoadSummaryKpisAsync();
            await LoadRightPanelDataAsync();
            await LoadPagedDataAsync();
            await LoadCurrentTabAsync();
        }
    }
}
