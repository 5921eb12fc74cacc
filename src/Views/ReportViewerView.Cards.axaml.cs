/*
 * Builds report card controls in code whose text, brushes and content come from bindings against
 * each card's DataContext, and marks both card kinds with the rcard style class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportViewerView : UserControl
{
    // ───────────────── Carte de synthèse (tuile) ─────────────────

    private static Control BuildSummaryCard()
    {
        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Binding through the resource observable lets the colour follow later changes to
        // TextSecondary, such as a theme switch.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));

        var value = new TextBlock
        {
            FontSize = 19,
            FontWeight = FontWeight.Bold
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The figure's colour comes from the item's ValueBrush rather than a theme resource, so
        // each tile can colour its own value.
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));

        var hint = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320
        };
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // When HasHint is false the hint is hidden and takes no space in the stack.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("TextSecondary"));

        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(label);
        stack.Children.Add(value);
        stack.Children.Add(hint);

        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 10, 10),
            MinWidth = 215,
            Child = stack
        };
        // Styles that match the rcard class supply the card's look beyond padding and size.
        card.Classes.Add("rcard");
        return card;
    }

    private static Panel BuildCardsPanel() => new WrapPanel();

    private static Control BuildBlockCard()
    {
        var blockView = new ReportBlockView();
        // An empty Binding passes the whole DataContext into Block, not one of its properties.
        blockView.Bind(ReportBlockView.BlockProperty, new Binding());

        var card = new Border
        {
            Margin = new Thickness(0, 0, 10, 10),
            Width = 470,
            Child = blockView
        };
        card.Classes.Add("rcard");
        return card;
    }
}
