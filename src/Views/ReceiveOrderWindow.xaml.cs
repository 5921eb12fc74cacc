/*
 * Part of a window that builds, in code, the grid row shown for each extra fee of a receipt.
 * BuildFeeRow returns a Grid whose controls bind by property name to the row's data context
 * (Natures, Payees, Nature, Payee, amounts, document number). Its remove button reaches up to the
 * enclosing ItemsControl's data context for RemoveFeeCommand and passes the row's own item.
 * Tooltips and the placeholder come from translation keys through Tr.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReceiveOrderWindow : Window
{

    /// <summary>
    /// Returns the binding that TrExtension produces for the given key, without passing a service
    /// provider.
    /// </summary>
    private static BindingBase Tr(string key) => new TrExtension(key).ProvideValue(null!);

    // Ligne d'un frais annexe de la réception : nature, tiers, montant HT, TVA, n° de pièce.
    private static Control BuildFeeRow()
    {
        // The 8-wide columns are spacers, so controls sit in columns 0, 2, 4, 6, 8 and 10, and the
        // star column gives the payee box the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,8,*,8,110,8,90,8,110,8,Auto"),
            Margin = new Thickness(0, 4, 0, 0)
        };

        var natureBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(natureBox, 0);
        natureBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Natures"));
        // TwoWay, so picking a nature writes it back to the row's Nature.
        natureBox.Bind(ComboBox.SelectedItemProperty, new Binding("Nature") { Mode = BindingMode.TwoWay });
        natureBox.Bind(ToolTip.TipProperty, Tr("ReceiveOrder.Tip_Nature_du_frais"));
        grid.Children.Add(natureBox);

        var payeeBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(payeeBox, 2);
        payeeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Payees"));
        payeeBox.Bind(ComboBox.SelectedItemProperty, new Binding("Payee") { Mode = BindingMode.TwoWay });
        payeeBox.Bind(ToolTip.TipProperty, Tr("ReceiveOrder.Tip_Tiers_a_payer"));
        grid.Children.Add(payeeBox);

        // Minimum 0 keeps the amount non-negative, and format "0" displays it without decimals.
        var amountBox = new NumericUpDown
        {
            Minimum = 0m,
            Increment = 1000m,
            FormatString = "0",
            ShowButtonSpinner = false
        };
        Grid.SetColumn(amountBox, 4);
        amountBox.Bind(NumericUpDown.ValueProperty, new Binding("MontantHT") { Mode = BindingMode.TwoWay });
        amountBox.Bind(ToolTip.TipProperty, Tr("ReceiveOrder.Tip_Montant_HT"));
        grid.Children.Add(amountBox);

        // Same settings as the amount box, with a smaller step of 100.
        var vatBox = new NumericUpDown
        {
            Minimum = 0m,
            Increment = 100m,
            FormatString = "0",
            ShowButtonSpinner = false
        };
        Grid.SetColumn(vatBox, 6);
        vatBox.Bind(NumericUpDown.ValueProperty, new Binding("MontantTVA") { Mode = BindingMode.TwoWay });
        vatBox.Bind(ToolTip.TipProperty, Tr("ReceiveOrder.Tip_TVA_recuperable"));
        grid.Children.Add(vatBox);

        var documentBox = new TextBox();
        Grid.SetColumn(documentBox, 8);
        documentBox.Bind(TextBox.TextProperty, new Binding("NumeroPiece") { Mode = BindingMode.TwoWay });
        documentBox.Bind(TextBox.PlaceholderTextProperty, Tr("ReceiveOrder.PlaceholderText_N_de_piece"));
        grid.Children.Add(documentBox);

        var removeButton = new Button
        {
            Content = "✕",
            Padding = new Thickness(10, 6, 10, 6)
        };
        Grid.SetColumn(removeButton, 10);
        removeButton.Bind(ToolTip.TipProperty, Tr("ReceiveOrder.Tip_Retirer_ce_frais"));
        // FindAncestor climbs to the nearest ItemsControl, so the command comes from the list's
        // data context and not from the fee row.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFeeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's own data context, the fee item, as the parameter for
        // removal.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return grid;
    }
}
