/*
 * Dialog for adding a product, driven by an AddProductViewModel that is either passed in or
 * created here and set as DataContext. The window only reacts to the view model: it closes on
 * ProductCreated or Cancelled, and Ctrl+Enter runs SaveCommand when that command allows it. The
 * static VariantRowTemplate builds each variant row in code rather than markup. Each cell binds to
 * the row item, and the stock decimals and the remove command are reached through the enclosing
 * Window's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddProductWindow : Window
{
    private readonly AddProductViewModel _vm;

    public AddProductWindow(AddProductViewModel? vm = null)
    {
        InitializeComponent();
        // When no view model is supplied, a fresh default one is created, so the window can be
        // opened on its own.
        _vm = vm ?? new AddProductViewModel();
        DataContext = _vm;
        TryRestoreGeometry();

        // Before closing, the type is put back to "Simple", so a view model passed in and reused
        // later starts from that type.
        _vm.ProductCreated += (_, _) =>
        {
            _vm.NewArticleType = "Simple";
            Close();
        };
        _vm.Cancelled += (_, _) => Close();
    }

    /// <summary>
    /// Checking CanExecute first keeps the shortcut from saving when the Save button itself would
    /// be disabled.
    /// </summary>
    private void OnWindowKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Ctrl+Entrée pour valider plus rapidement
        if (e.Key == Avalonia.Input.Key.Enter &&
            (e.KeyModifiers & Avalonia.Input.KeyModifiers.Control) != 0 &&
            _vm.SaveCommand.CanExecute(null))
        {
            _vm.SaveCommand.Execute(null);
            // Marking the event handled stops the same Enter press from being processed again
            // further up the route.
            e.Handled = true;
        }
    }

    // Ligne d'une variante : libellé, référence, EAN, prix, coût, stock, actif, suppression
    public static FuncDataTemplate<object> VariantRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildVariantRow());

    private static Control BuildVariantRow()
    {
        // There are eight columns: label, SKU, EAN, price, cost, stock, active and remove. The
        // first six share the width in proportion to their star factors, and the last two are
        // fixed at 60 and 34 pixels.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.6*,1.3*,1.3*,*,1.1*,0.9*,60,34"),
            Margin = new Thickness(0, 1, 0, 0)
        };
        row.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));

        var labelPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 4, 8, 4)
        };
        Grid.SetColumn(labelPanel, 0);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Label"));
        labelPanel.Children.Add(titleText);

        var detailText = new TextBlock { FontSize = 10.5 };
        detailText.Bind(TextBlock.TextProperty, new Binding("AttributesSummary"));
        // The colour follows the TextSecondary resource through an observable, so it updates when
        // that resource changes, for example on a theme switch.
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("TextSecondary"));
        detailText.Bind(Visual.IsVisibleProperty, new Binding("HasAttributesSummary"));
        labelPanel.Children.Add(detailText);
        row.Children.Add(labelPanel);

        var skuBox = new TextBox
        {
            Margin = new Thickness(2, 3, 2, 3),
            FontSize = 11.5,
            MaxLength = 50
        };
        Grid.SetColumn(skuBox, 1);
        skuBox.Bind(TextBox.TextProperty, new Binding("Sku"));
        // The "!" prefix negates CanEditSku, so the box is read-only exactly when the item forbids
        // editing the SKU.
        skuBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!CanEditSku"));
        row.Children.Add(skuBox);

        var eanBox = new TextBox
        {
            Margin = new Thickness(2, 3, 2, 3),
            FontSize = 11.5,
            MaxLength = 40
        };
        Grid.SetColumn(eanBox, 2);
        eanBox.Bind(TextBox.TextProperty, new Binding("Ean"));
        // The placeholder is localised by calling TrExtension directly with a null service
        // provider, since there is no markup context here.
        eanBox.Bind(TextBox.PlaceholderTextProperty,
            new TrExtension("AddProduct.PlaceholderText_EAN").ProvideValue(null!));
        row.Children.Add(eanBox);

        var priceBox = new AmountTextBox
        {
            Margin = new Thickness(2, 3, 2, 3),
            FontSize = 11.5
        };
        Grid.SetColumn(priceBox, 3);
        priceBox.Bind(AmountTextBox.ValueProperty, new Binding("Price"));
        priceBox.Bind(TextBox.IsReadOnlyProperty, new Binding("!CanEditPrice"));
        row.Children.Add(priceBox);

        // The cost cell is a Grid so the hint text can sit on top of the amount box.
        var costCell = new Grid { Margin = new Thickness(2, 3, 2, 3) };
        Grid.SetColumn(costCell, 4);

        var costBox = new AmountTextBox { FontSize = 11.5 };
        costBox.Bind(AmountTextBox.ValueProperty, new Binding("PurchasePrice"));
        costCell.Children.Add(costBox);

        // Hit testing is off so that clicks on the hint fall through to the cost box underneath.
        var costHint = new TextBlock
        {
            IsHitTestVisible = false,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        costHint.Bind(TextBlock.TextProperty, new Binding("PurchasePriceHint"));
        costHint.Bind(Visual.IsVisibleProperty, new Binding("ShowPurchasePriceHint"));
        costHint.Bind(TextBlock.ForegroundProperty, costHint.GetResourceObservable("TextMuted"));
        costCell.Children.Add(costHint);
        row.Children.Add(costCell);

        var stockBox = new AmountTextBox
        {
            Margin = new Thickness(2, 3, 2, 3),
            FontSize = 11.5
        };
        Grid.SetColumn(stockBox, 5);
        stockBox.Bind(AmountTextBox.ValueProperty, new Binding("Stock"));
        // The row's DataContext is the variant item, so StockDecimals is read from the enclosing
        // Window's DataContext instead.
        stockBox.Bind(AmountTextBox.DecimalsProperty, new Binding("DataContext.StockDecimals")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // Stock is disabled, not made read-only, when CanEditStock is false.
        stockBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEditStock"));
        row.Children.Add(stockBox);

        var activeCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(activeCheck, 6);
        activeCheck.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsActive"));
        row.Children.Add(activeCheck);

        var removeButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4)
        };
        Grid.SetColumn(removeButton, 7);
        // The command is resolved on the window's view model, and the binding "." below passes the
        // row item itself as the parameter.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveVariantCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        removeButton.Bind(Button.CommandParameterProperty, new Binding("."));
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        removeButton.Bind(ToolTip.TipProperty,
            new TrExtension("AddProduct.Tip_Retirer_cette_variante").ProvideValue(null!));

        var trashIcon = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform
        };
        // If no IconTrash geometry resource is found, the Path keeps no Data and the button shows
        // no glyph.
        if (Application.Current?.TryFindResource("IconTrash", out var icon) == true)
            trashIcon.Data = icon as Geometry;
        trashIcon.Bind(Shape.FillProperty, trashIcon.GetResourceObservable("DangerFg"));
        removeButton.Content = trashIcon;
        row.Children.Add(removeButton);

        return row;
    }
}
