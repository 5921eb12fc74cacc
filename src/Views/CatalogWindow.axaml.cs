/*
 * Shows a catalog view model in a window, handing it callbacks that open modal dialogs owned by
 * this window and loading its data once the window opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CatalogWindow : Window
{
    public CatalogWindow()
    {
        InitializeComponent();
    }

    public CatalogWindow(CatalogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.ConfirmAsync = async message =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);
        // The edit dialog's int? result is passed straight back to the view model.
        viewModel.EditCategoryAsync = async (id, parentId) =>
            await new CategoryEditWindow(new CategoryEditViewModel(id, parentId: parentId))
                .ShowDialog<int?>(this);
        CloseButton.Click += (_, _) => Close();
        Opened += async (_, _) =>
        {
            // A load failure is logged and shown as an error status instead of escaping the async
            // event handler.
            try { await viewModel.LoadAsync(); }
            catch (System.Exception ex)
            {
                LoggerService.LogException(ex, "CatalogWindow.Load");
                viewModel.StatusMessage = $"Le catalogue n'a pas pu être chargé : {ex.Message}";
                viewModel.IsStatusError = true;
            }
        };
    }
}
