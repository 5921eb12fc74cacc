/*
 * Avalonia window bound to a supplied view model, which closes itself when its close button is
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CreditNoteDetailWindow : Window
{
    public CreditNoteDetailWindow()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the markup loads and the close handler is
    /// attached before the data context is set.
    /// </summary>
    public CreditNoteDetailWindow(ViewModels.CreditNoteDetailViewModel vm) : this()
    {
        DataContext = vm;
    }
}
