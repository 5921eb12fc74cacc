/*
 * Avalonia window that shows an import batch's details from a view model and closes when its close
 * button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ImportBatchDetailWindow : Window
{
    public ImportBatchDetailWindow()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls and close handler exist before the
    /// view model is bound.
    /// </summary>
    public ImportBatchDetailWindow(ImportBatchDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
