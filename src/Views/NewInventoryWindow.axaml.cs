using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class NewInventoryWindow : Window
{
    /// <summary>Constructeur vide pour l'outil XAML d'Avalonia.</summary>
    public NewInventoryWindow()
    {
        // Builds the tree declared in the .axaml file; the runtime constructor chains here so the
        // controls exist before DataContext is set.
        InitializeComponent();
    }

    /// <summary>Constructeur exécution : rebranche la fenêtre sur le ViewModel transmis.</summary>
    public NewInventoryWindow(NewInventoryViewModel viewModel) : this()
    {
        // Bindings are compiled against NewInventoryViewModel, so the DataContext must be that
        // type.
        DataContext = viewModel;
        // Ferme la vue avec le bon statut quand le ViewModel l'exige.
        viewModel.RequestClose += done => Close(done);
    }
}
