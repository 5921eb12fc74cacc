/*
 * Builds one payment entry row in code: a rounded border holding icons, a label and an amount, all
 * bound to the data context the row inherits. Colors come from named theme resources through live
 * bindings rather than fixed brushes. The constructor only loads the markup, and the data context
 * override just defers to the base class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Layout;
using ShapePath = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashView : UserControl
{
    public CashView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// The bindings are relative, so the row only fills in once it receives a data context exposing
    /// Label, AmountText and the five Is* flags.
    /// </summary>
    private static Control BuildPaymentEntry()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(4, 2)
        };
        BindResource(border, Border.BackgroundProperty, "SurfaceSubtle");
        BindResource(border, Border.BorderBrushProperty, "BorderSubtle");

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        border.Child = row;

        // A Panel lays every icon in the same cell, so the Is* flags decide which one appears; if
        // several are true they draw on top of each other.
        var icons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        icons.Children.Add(CreateIcon("IconBanknote", "SuccessFg", 14, "IsCash"));
        icons.Children.Add(CreateIcon("IconSmartphone", "AccentText", 14, "IsMobileMoney"));
        icons.Children.Add(CreateIcon("IconBank", "AccentText", 14, "IsBankTransfer"));
        icons.Children.Add(CreateIcon("IconQuote", "WarningFg", 13, "IsQuote"));
        icons.Children.Add(CreateIcon("IconCreditCard", "IconMuted", 14, "IsCard"));
        row.Children.Add(icons);

        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindResource(label, TextBlock.ForegroundProperty, "TextSecondary");
        row.Children.Add(label);

        var amount = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        BindResource(amount, TextBlock.ForegroundProperty, "TextPrimary");
        row.Children.Add(amount);

        return border;
    }

    private static ShapePath CreateIcon(string geometryKey, string fillKey, double size, string visibilityProperty)
    {
        // Data ends up null when there is no current application, the key is missing or the
        // resource is not a Geometry, and the icon then draws nothing.
        var path = new ShapePath
        {
            Data = Application.Current?.FindResource(geometryKey) as Geometry,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
        BindResource(path, Shape.FillProperty, fillKey);
        path.Bind(Visual.IsVisibleProperty, new Binding(visibilityProperty));
        return path;
    }

    /// <summary>
    /// Binding to the resource observable keeps the property following the resource, so a theme or
    /// resource change updates the color without rebuilding the control.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
