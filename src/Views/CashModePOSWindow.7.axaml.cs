/*
 * Code-behind for the cash-register window. It gives the scan box focus on load and strips line
 * breaks from its text as the text changes. It also builds a payment line in code. Each editor on
 * that line binds to the line's own data context. The remove button instead reaches the window's
 * data context for its command, so the row only works after it is placed inside this window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.ViewModels;
using Avalonia.Interactivity;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Fenêtre du mode caisse professionnel — design inspiré du mode tablette</summary>
public partial class CashModePOSWindow : Window
{
    /// <summary>
    /// Runs after the XAML is loaded, so ScanTextBox is resolved by InitializeComponent; the
    /// null-conditional calls skip setup if that control is absent.
    /// </summary>
    public CashModePOSWindow()
    {
        InitializeComponent();

        // Focus automatique sur le champ scan au chargement
        Loaded += (_, _) => ScanTextBox?.Focus();

        // Supprimer les \r et \n que les douchettes envoient comme suffixe automatique
        ScanTextBox?.AddHandler(TextBox.TextChangingEvent, (s, _) =>
        {
            if (s is TextBox tb && tb.Text is not null && tb.Text.Length > 0)
            {
                var clean = tb.Text.Replace("\r", "").Replace("\n", "");
                // Assigns only when something was removed, so the change this triggers finds
                // nothing left to strip and the handler does not keep rewriting the text.
                if (clean != tb.Text) tb.Text = clean;
            }
        }, RoutingStrategies.Bubble);
    }

    /// <summary>Ligne de paiement : moyen, montant, référence, suppression et choix complémentaire</summary>
    private Control BuildPaymentLine(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 2, 0, 2) };

        // Fixed 110-pixel method column, amount and reference sharing the remaining width equally,
        // and the remove button sized to its icon.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*,*,Auto") };
        panel.Children.Add(grid);

        // Moyen de paiement
        var methodBox = new ComboBox { FontSize = 11, Height = 28, Margin = new Thickness(0, 0, 4, 0) };
        Grid.SetColumn(methodBox, 0);
        // Paths have no source, so they resolve against the DataContext the caller gives the
        // returned panel, one payment line item.
        methodBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("PaymentMethods"));
        methodBox.Bind(ComboBox.SelectedItemProperty, new Binding("PaymentMethod") { Mode = BindingMode.TwoWay });
        grid.Children.Add(methodBox);

        // Montant
        var amountBox = new NumericUpDown
        {
            Minimum = 0m,
            FormatString = "N0",
            FontSize = 11,
            Height = 28,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(amountBox, 1);
        amountBox.Bind(NumericUpDown.ValueProperty, new Binding("Amount") { Mode = BindingMode.TwoWay });
        grid.Children.Add(amountBox);

        // Référence
        var referenceBox = new TextBox { FontSize = 11, Height = 28, Margin = new Thickness(0, 0, 4, 0) };
        Grid.SetColumn(referenceBox, 2);
        referenceBox.Bind(TextBox.TextProperty, new Binding("Reference") { Mode = BindingMode.TwoWay });
        referenceBox.Bind(TextBox.PlaceholderTextProperty,
            new TrExtension("CashModePOS.PlaceholderText_Ref").ProvideValue(serviceProvider));
        // The reference box is shown only while the line's RequiresReference is true.
        referenceBox.Bind(Visual.IsVisibleProperty, new Binding("RequiresReference"));
        grid.Children.Add(referenceBox);

        // Suppression de la ligne
        var removeButton = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        Grid.SetColumn(removeButton, 3);
        // Searches up the tree for the hosting Window, so the command binding resolves only once
        // the panel is attached under it.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemovePaymentLineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty binding passes the DataContext itself, so the command receives the exact line
        // to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new Path { Width = 10, Height = 10, Stretch = Stretch.Uniform };
        // If the resource is not found, the icon keeps no geometry and the button shows nothing.
        if (this.TryFindResource("IconTrash", out var iconData))
            icon.Data = iconData as Geometry;
        icon.Bind(Shape.FillProperty, new DynamicResourceExtension("DangerFg"));
        removeButton.Content = icon;
        grid.Children.Add(removeButton);

        // Choix complémentaire
        var optionBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 11,
            Height = 26
        };
        // The sub-option combo lives outside the grid, on its own row beneath, and shows only when
        // HasSubOptions is true.
        optionBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubOptions"));
        optionBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedSubOption") { Mode = BindingMode.TwoWay });
        optionBox.Bind(Visual.IsVisibleProperty, new Binding("HasSubOptions"));
        panel.Children.Add(optionBox);

        return panel;
    }
}
