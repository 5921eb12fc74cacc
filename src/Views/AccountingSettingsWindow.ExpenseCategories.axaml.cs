/*
 * Fills the expense-category grid and the account picker for new categories, and toggles whether a
 * category is active. Loading opens a fresh context and enables the add controls only for users
 * allowed to manage categories. The toggle handler calls the service and then reloads, so the grid
 * shows the saved state.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingSettingsWindow : Window
{
    private async Task LoadExpenseCategoriesAsync()
    {
        // With no user signed in, the add controls are disabled.
        var canManage = CurrentSession.CurrentUser?.CanManageExpenseCategories ?? false;
        BtnAddExpenseCategory.IsEnabled = canManage;
        TxtNewCategoryLibelle.IsEnabled = canManage;
        CmbNewCategoryAccount.IsEnabled = canManage;

        await using var db = new AppDbContext();
        // Include loads each category's Account for display.
        DgExpenseCategories.ItemsSource = await db.ExpenseCategories
            .AsNoTracking()
            .Include(c => c.Account)
            .OrderBy(c => c.Libelle)
            .ToListAsync();

        // Only active class-6 accounts are offered.
        CmbNewCategoryAccount.ItemsSource = await db.Accounts.AsNoTracking()
            .Where(a => a.Classe == 6 && a.Actif)
            .OrderBy(a => a.Numero)
            .ToListAsync();
        CmbNewCategoryAccount.DisplayMemberBinding = new Avalonia.Data.Binding("DisplayCodeAndName");
    }

    private async void OnToggleExpenseCategoryClick(object? sender, RoutedEventArgs e)
    {
        var cu = CurrentSession.CurrentUser;
        if (cu == null) return;
        if (sender is not Button btn || btn.Tag is not ExpenseCategory c) return;
        try
        {
            // The new state is the opposite of the flag the row was loaded with.
            await Services.ExpenseService.SetCategoryActiveAsync(c.Id, !c.Actif, cu);
            await LoadExpenseCategoriesAsync();
        }
        catch (Exception ex)
        {
            // These two exception types are only shown to the user; any other exception is also
            // logged.
            if (ex is not InvalidOperationException && ex is not UnauthorizedAccessException)
                Services.LoggerService.LogException(ex, "AccountingSettingsWindow.OnToggleExpenseCategoryClick");
            await new ConfirmDialog(ex.Message, true).ShowDialog<bool>(this);
        }
    }
}
