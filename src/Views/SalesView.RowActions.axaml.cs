/*
 * Builds in code the strip of action buttons shown on each sale row of a grid: detail, A4 invoice,
 * thermal receipt, and a "•••" button whose menu offers a partial return or a full cancellation.
 * Colours come from resource lookups and texts from `Tr` bindings. Each command is read from the
 * DataContext of the enclosing DataGrid, while its parameter is the row's own DataContext, so the
 * clicked sale reaches the command. The two return entries are also enabled or disabled through
 * the grid DataContext's `CanManageReturns`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesView : UserControl
{
    private static StackPanel BuildSaleRowActions()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var detailButton = CreateActionButton("SurfaceSubtle", "TextSecondary", 11, FontWeight.Medium, "Sales.Tip_Voir_le_detail_de_la_vente");
        BindSaleCommand(detailButton, Button.CommandProperty, Button.CommandParameterProperty, "ViewSaleDetailCommand");
        detailButton.Content = CreateLabel("Expenses.Header_Detail");
        panel.Children.Add(detailButton);

        var invoiceButton = CreateActionButton("AccentSoftBg", "AccentText", 11, FontWeight.SemiBold, "Sales.Tip_Generer_la_facture_A4");
        BindSaleCommand(invoiceButton, Button.CommandProperty, Button.CommandParameterProperty, "GenerateInvoiceA4Command");
        invoiceButton.Content = CreateLabel("SaleSuccess.Text_Facture_A4");
        panel.Children.Add(invoiceButton);

        var receiptButton = CreateActionButton("SuccessBg", "SuccessFg", 11, FontWeight.SemiBold, "Sales.Tip_Imprimer_le_recu_thermique_80mm");
        BindSaleCommand(receiptButton, Button.CommandProperty, Button.CommandParameterProperty, "PrintThermalReceiptCommand");
        receiptButton.Content = CreateLabel("Sales.Text_Recu");
        panel.Children.Add(receiptButton);

        var moreButton = CreateActionButton("SurfaceSubtle", "TextSecondary", 12, FontWeight.Bold, "Sales.Tip_Options_de_retour_et_avoir");
        // Only this button gets a border, drawn from the `BorderStrong` resource with a 1-pixel
        // thickness.
        moreButton.Bind(Button.BorderBrushProperty, moreButton.GetResourceObservable("BorderStrong"));
        moreButton.BorderThickness = new Thickness(1);

        // The menu opens below the button and holds the two return actions, so the row stays
        // short.
        var flyout = new MenuFlyout { Placement = PlacementMode.Bottom };
        flyout.Items.Add(CreateReturnMenuItem("Sales.Header_Retour_Avoir_partiel", "PartialReturnCommand"));
        flyout.Items.Add(CreateReturnMenuItem("Sales.Header_Annuler_la_vente_avoir_total", "CancelSaleCommand"));
        moreButton.Flyout = flyout;

        moreButton.Content = new TextBlock
        {
            Text = "•••",
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(moreButton);

        return panel;
    }

    private static Button CreateActionButton(string backgroundKey, string foregroundKey, double fontSize, FontWeight fontWeight, string tipKey)
    {
        var button = new Button
        {
            FontSize = fontSize,
            FontWeight = fontWeight,
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Resource observables keep the brushes in step when the resource value changes later, for
        // example on a theme switch, instead of copying the value once.
        button.Bind(Button.BackgroundProperty, button.GetResourceObservable(backgroundKey));
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable(foregroundKey));
        button.Bind(ToolTip.TipProperty, Tr(tipKey));
        return button;
    }

    private static MenuItem CreateReturnMenuItem(string headerKey, string commandName)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, Tr(headerKey));
        BindSaleCommand(item, MenuItem.CommandProperty, MenuItem.CommandParameterProperty, commandName);
        // When `CanManageReturns` on the grid's DataContext is false, both return entries show but
        // cannot be clicked.
        item.Bind(MenuItem.IsEnabledProperty, ViewModelBinding("CanManageReturns"));
        return item;
    }

    private static TextBlock CreateLabel(string key)
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, Tr(key));
        return label;
    }

    private static void BindSaleCommand(Control control, AvaloniaProperty commandProperty, AvaloniaProperty parameterProperty, string commandName)
    {
        control.Bind(commandProperty, ViewModelBinding(commandName));
        // A binding with no path yields the control's own DataContext, which inside a grid row is
        // that row's sale item, and it becomes the command parameter.
        control.Bind(parameterProperty, new Binding());
    }

    /// <summary>
    /// A row's DataContext is the sale item, not the view model, so the path starts from the
    /// nearest DataGrid ancestor's DataContext; `ViewModelBinding("CancelSaleCommand")` resolves
    /// `DataContext.CancelSaleCommand` on that grid.
    /// </summary>
    private static Binding ViewModelBinding(string propertyName) =>
        new Binding("DataContext." + propertyName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        };

    /// <summary>
    /// Builds the translated-text binding for a key by calling `TrExtension` directly, outside
    /// XAML, with no service provider.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);
}
