/*
 * Avalonia window that closes from its close button and, given a view model, binds it and loads
 * its data once opened.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class OperationNaturesWindow : Window
{
    public OperationNaturesWindow()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
    }

    public OperationNaturesWindow(OperationNaturesViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Loading waits for Opened, so the constructor returns without awaiting it.
        Opened += async (_, _) => await viewModel.LoadAsync();
    }
}
