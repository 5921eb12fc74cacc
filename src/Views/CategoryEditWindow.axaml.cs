/*
 * Shows a category editor that takes its view model as DataContext, closes with the id the view
 * model reports, and loads data once opened.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CategoryEditWindow : Window
{
    public CategoryEditWindow()
    {
        InitializeComponent();
    }

    public CategoryEditWindow(CategoryEditViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The id becomes the dialog result returned to whoever awaited the window.
        viewModel.RequestClose += id => Close(id);
        Opened += async (_, _) =>
        {
            try { await viewModel.LoadAsync(); }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CategoryEditWindow.Load");
                viewModel.ErrorMessage = $"Chargement impossible : {ex.Message}";
            }
            // Focus follows loading whether or not it failed.
            NameBox.Focus();
        };
    }
}
