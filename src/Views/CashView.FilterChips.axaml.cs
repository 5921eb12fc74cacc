/*
 * Builds the filter chips for the cash view in code: two wrap-panel templates lay items out
 * horizontally, and a data template turns each item into a chip. Each chip is a button showing a
 * fixed-colour dot, the item's Label and its Count in parentheses. Clicking a chip runs
 * SelectFilterCommand from the enclosing UserControl's DataContext, with the item as parameter.
 * Colours come from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashView : UserControl
{
    private static readonly ITemplate<Panel?> HorizontalWrapPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });

    /// <summary>
    /// Both template arguments are ignored; each chip picks up its data through bindings, because
    /// the generated control takes the item as its DataContext.
    /// </summary>
    private static readonly IDataTemplate FilterChipTemplate =
        new FuncDataTemplate<object>((_, _) => CreateFilterChip());

    /// <summary>
    /// Same as HorizontalWrapPanel, but the panel is also centred vertically.
    /// </summary>
    private static readonly ITemplate<Panel?> CenteredWrapPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        });

    private static Control CreateFilterChip()
    {
        var button = new Button
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 4),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // The chip's own DataContext is the item, so the command is looked up on the DataContext
        // of the closest enclosing UserControl instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectFilterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty-path binding passes the item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Resource observables keep these brushes following theme resource changes.
        button.Bind(Button.BackgroundProperty, button.GetResourceObservable("AccentSoftBg"));
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("AccentText"));
        button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("BorderSubtle"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        content.Children.Add(new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF16A34A)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        var count = new TextBlock
        {
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // StringFormat wraps the value, so a Count of 3 shows as (3).
        count.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "({0})" });
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextSecondary"));
        content.Children.Add(count);

        button.Content = content;
        return button;
    }
}
