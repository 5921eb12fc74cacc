/*
 * Builds two DataGrid cell controls in code: a colored status badge and a serial-number button,
 * each bound to the row item's properties. The button takes its command from the DataGrid's own
 * DataContext and passes the row's Id to it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Window
{
    private static object BuildStatusBadge(IServiceProvider serviceProvider)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4, 4, 4, 4),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each row item supplies its own StatusBrush, so badge colors differ per row.
        badge.Bind(Border.BackgroundProperty, new Binding("StatusBrush"));

        var label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        label.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));

        badge.Child = label;
        return badge;
    }

    private static object BuildSerialNumberButton(IServiceProvider serviceProvider)
    {
        var button = new Button
        {
            Margin = new Thickness(2, 2, 2, 2),
            Padding = new Thickness(7, 3, 7, 3),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The button text comes from the value TrExtension provides for this key through the given
        // service provider.
        button.Bind(ContentControl.ContentProperty,
            new TrExtension("CustomerDetail.Header_N_de_serie").ProvideValue(serviceProvider));
        // Rows whose HasSerialNumbers is false show no button.
        button.Bind(Visual.IsVisibleProperty, new Binding("HasSerialNumbers"));
        // Row items don't hold this command, so FindAncestor walks up to the DataGrid and reads
        // ShowSerialNumbersCommand from its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ShowSerialNumbersCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(DataGrid)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Id"));
        return button;
    }
}
