using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using Avalonia.Threading;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesPOSView : UserControl
{
    public SalesPOSView()
    {
        InitializeComponent();

        // Intercepter le redimensionnement de la vue pour ajuster les largeurs des colonnes
        this.SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Abonne la méthode de focus dynamique du TextBox dès que le contexte de données est injecté par le parent.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is NewSaleViewModel vm)
        {
            // Replaces any earlier action, so only the latest view model calls this view. The
            // other focus methods are not wired here.
            vm.FocusSearchAction = FocusSearchBox;
        }
    }

    /// <summary>
    /// Place le curseur texte directement dans la case de recherche englobée de surbrillance.
    /// </summary>
    public void FocusSearchBox()
    {
        // Posted at Background priority so focus and selection run after pending layout and input
        // work. A direct call can fail to focus while the box is not yet shown.
        Dispatcher.UIThread.Post(() =>
        {
            var searchBox = this.FindControl<TextBox>("SearchInputBox");
            if (searchBox != null)
            {
                searchBox.Focus();
                searchBox.SelectAll();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Donne le focus au champ de remise et en sélectionne le contenu.
    /// </summary>
    public void FocusDiscountInput()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var discInput = this.FindControl<TextBox>("DiscountInputBox");
            if (discInput != null)
            {
                discInput.Focus();
                discInput.SelectAll();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Pousse le curseur d'encodage directement sur le montant espèces encaissé par le comptoir.
    /// </summary>
    public void FocusReceivedCashInput()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var cashInput = this.FindControl<TextBox>("ReceivedCashInputBox");
            if (cashInput != null)
            {
                cashInput.Focus();
                cashInput.SelectAll();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Gère l'adaptabilité dynamique de la vue 3 colonnes POS en fonction de la largeur de l'espace d'affichage utile.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var mainGrid = this.FindControl<Grid>("MainColumnsGrid");
        var colCatalog = this.FindControl<Control>("ColCatalog");
        var colCart = this.FindControl<Control>("ColCart");
        var colPayment = this.FindControl<Control>("ColPayment");

        // If any named part is missing from the markup, the current layout is left as it is.
        if (mainGrid == null || colCatalog == null || colCart == null || colPayment == null) return;

        // << 1000px : Empilement en une seule colonne verticale (Mode mobile / compact)
        if (e.NewSize.Width < 1000)
        {
            // Definitions are rebuilt on every size change, even when the width stays in the same
            // band.
            mainGrid.ColumnDefinitions = new ColumnDefinitions("*");
            mainGrid.RowDefinitions = new RowDefinitions("Auto,16,Auto,16,Auto");


            Grid.SetColumn(colCatalog, 0);
            Grid.SetRow(colCatalog, 0);
            // Resets the span of 3 set by the two-column layout. Without it, the catalogue would
            // stretch over the cart and payment rows.
            Grid.SetRowSpan(colCatalog, 1);

            Grid.SetColumn(colCart, 0);
            // Row 2 and row 4 skip the 16 px spacer rows.
            Grid.SetRow(colCart, 2);

            Grid.SetColumn(colPayment, 0);
            Grid.SetRow(colPayment, 4);
        }
        // Entre 1000 et 1380px : Empilement en deux colonnes interactives
        else if (e.NewSize.Width < 1380)
        {
            mainGrid.ColumnDefinitions = new ColumnDefinitions("*,14,*");
            mainGrid.RowDefinitions = new RowDefinitions("Auto,16,Auto");


            Grid.SetColumn(colCatalog, 0);
            Grid.SetRow(colCatalog, 0);
            // Covers rows 0 to 2 so the catalogue sits beside both the cart and the payment panel,
            // which are stacked with a 16 px gap.
            Grid.SetRowSpan(colCatalog, 3);

            Grid.SetColumn(colCart, 2);
            Grid.SetRow(colCart, 0);

            Grid.SetColumn(colPayment, 2);
            Grid.SetRow(colPayment, 2);
        }
        // >= 1380px : Mise à plat horizontale intégrale en 3 colonnes interactives
        else
        {
            // Stars share the width left after the two 14 px gutters. Example: 1380 - 28 = 1352
            // px, split 1.1:1.15:0.85, gives about 480, 502 and 371 px.
            mainGrid.ColumnDefinitions = new ColumnDefinitions("1.1*,14,1.15*,14,0.85*");
            mainGrid.RowDefinitions = new RowDefinitions("Auto");


            Grid.SetColumn(colCatalog, 0);
            Grid.SetRow(colCatalog, 0);
            Grid.SetRowSpan(colCatalog, 1);

            Grid.SetColumn(colCart, 2);
            Grid.SetRow(colCart, 0);

            Grid.SetColumn(colPayment, 4);
            Grid.SetRow(colPayment, 0);
        }
    }
}
