using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Saisie simple de lots + quantités comptées pour un article.
/// Ferme la fenêtre avec un List&lt;LotCountInput&gt; (ou null si annulé).
/// </summary>
public partial class LotCountWindow : Window
{
    /// <summary>Constructeur sans paramètre requis par Avalonia (chargeur XAML).</summary>
    public LotCountWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model raises Confirmed with the counts, and closing with them hands that list to
    /// the caller; Cancel closes with null so the caller can tell an abandoned count apart.
    /// </summary>
    public LotCountWindow(LotCountViewModel vm) : this()
    {
        DataContext = vm;
        vm.Confirmed += counts => Close(counts);
        CancelButton.Click += (_, _) => Close(null);
    }
}
