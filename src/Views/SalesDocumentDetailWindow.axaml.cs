/*
 * Builds the sales document detail window, turns on WindowScreenFit for it, and closes it with a
 * dialog result that reports changes.
 */
using Mon_Gestionnaire_Pro.Common;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SalesDocumentDetailWindow : Window
    {
        public SalesDocumentDetailWindow()
        {
            InitializeComponent();
            WindowScreenFit.SetEnabled(this, true);
            // The result is true only when DataContext is a SalesDocumentDetailViewModel whose
            // HasChanges is true; otherwise it is false.
            CloseButton.Click += (_, _) => Close(DataContext is SalesDocumentDetailViewModel viewModel && viewModel.HasChanges);
        }
    }
}
