using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Renders one report block as a title plus a header row and data rows, rebuilding the whole tree
/// whenever the block or the theme variant changes.
/// </summary>
public class ReportBlockView : UserControl
{
    public static readonly StyledProperty<ReportBlock?> BlockProperty =
        AvaloniaProperty.Register<ReportBlockView, ReportBlock?>(nameof(Block));

    public ReportBlock? Block
    {
        get => GetValue(BlockProperty);
        set => SetValue(BlockProperty, value);
    }

    static ReportBlockView()
    {
        // Any new Block value, including null, rebuilds the content; changes inside the same block
        // instance do not trigger a rebuild.
        BlockProperty.Changed.AddClassHandler<ReportBlockView>((view, _) => view.Rebuild());
    }

    public ReportBlockView()
    {
        // Brushes are bound to resource observables, but the tree is still rebuilt on a theme
        // switch so every cell picks up the new variant.
        ActualThemeVariantChanged += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        var block = Block;
        if (block == null)
        {
            // A null block clears the content rather than leaving the previous table visible.
            Content = null;
            return;
        }

        var host = new StackPanel { Spacing = 8 };
        var title = new TextBlock
        {
            Text = block.Title,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        host.Children.Add(title);

        // An empty block shows only the title and the empty text, with no header row.
        if (block.IsEmpty)
        {
            var empty = new TextBlock
            {
                Text = block.EmptyText,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            empty.Bind(TextBlock.ForegroundProperty, empty.GetResourceObservable("TextSecondary"));
            host.Children.Add(empty);
            Content = host;
            return;
        }

        var grid = new Grid();
        // The first column gets twice the width of each other column; with four headers it takes
        // 2/5 of the width and the others 1/5 each.
        for (var i = 0; i < block.Headers.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(
                i == 0 ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star)));
        }

        // Row 0 is reserved for headers, which is why data rows are placed at row + 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var col = 0; col < block.Headers.Length; col++)
        {
            var headerText = new TextBlock
            {
                Text = block.Headers[col],
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = block.IsNumeric(col) ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            headerText.Bind(TextBlock.ForegroundProperty, headerText.GetResourceObservable("TextSecondary"));
            var headerCell = new Border
            {
                Padding = new Avalonia.Thickness(8, 6),
                Child = headerText
            };
            headerCell.Bind(Border.BackgroundProperty, headerCell.GetResourceObservable("SurfaceSubtle"));
            Grid.SetColumn(headerCell, col);
            grid.Children.Add(headerCell);
        }

        for (var row = 0; row < block.Rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Extra cells beyond the header count are dropped, and short rows simply leave
            // trailing columns empty.
            for (var col = 0; col < block.Rows[row].Length && col < block.Headers.Length; col++)
            {
                var text = new TextBlock
                {
                    Text = block.Rows[row][col],
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = block.IsNumeric(col) ? HorizontalAlignment.Right : HorizontalAlignment.Left
                };
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimary"));
                var cell = new Border
                {
                    BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                    Padding = new Avalonia.Thickness(8, 5),
                    Child = text
                };
                cell.Bind(Border.BorderBrushProperty, cell.GetResourceObservable("BorderSubtle"));
                Grid.SetColumn(cell, col);
                Grid.SetRow(cell, row + 1);
                grid.Children.Add(cell);
            }
        }

        host.Children.Add(grid);
        Content = host;
    }
}
