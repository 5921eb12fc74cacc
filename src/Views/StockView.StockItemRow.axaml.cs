/*
 * Builds, in code, one row of the stock item list: a square thumbnail showing either the item
 * image or its initials, a text column with name, highlighted stock line and muted detail, and a
 * right chevron. Text and visibility come from bindings by property name, so they resolve against
 * whatever DataContext the row ends up with, since the method sets none. Most colors track theme
 * resources through GetResourceObservable. The accent brush and the chevron geometry are instead
 * fixed when the row is built.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class StockView : UserControl
{
    /// <summary>
    /// One shared immutable brush for the initials and stock line; unlike the other colors it does
    /// not follow theme resources.
    /// </summary>
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF10B981);

    /// <summary>
    /// Ligne d'article : vignette (ou texte de repli), libellé, ligne mise en
    /// avant, détail atténué et chevron.
    /// </summary>
    private Border BuildStockItemRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6)
        };
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

        // Column 0 gives the 30-pixel thumbnail a little spare width, the star column takes the
        // remaining width for texts, and Auto sizes to the chevron.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,Auto") };
        row.Child = grid;

        // ClipToBounds keeps the cropped image inside the thumbnail bounds.
        var thumbnail = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(thumbnail, 0);
        thumbnail.Bind(Border.BackgroundProperty, thumbnail.GetResourceObservable("SurfaceSubtle"));
        thumbnail.Bind(Border.BorderBrushProperty, thumbnail.GetResourceObservable("BorderSubtle"));
        grid.Children.Add(thumbnail);

        var thumbnailPanel = new Panel();
        thumbnail.Child = thumbnailPanel;

        // UniformToFill fills the square and crops whatever overflows, so non-square images are
        // cut rather than letterboxed.
        var image = new Image { Stretch = Stretch.UniformToFill };
        // The converter turns the ImagePath string into a bitmap source.
        image.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = BitmapValueConverter.Instance });
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        thumbnailPanel.Children.Add(image);

        var fallback = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = AccentBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        fallback.Bind(TextBlock.TextProperty, new Binding("Initials"));
        // The negated binding is the inverse of the image's, so the image and the initials are
        // never shown together.
        fallback.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
        thumbnailPanel.Children.Add(fallback);

        var texts = new StackPanel
        {
            Margin = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        // Trimming with an ellipsis keeps long names within the star column.
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
        texts.Children.Add(name);

        var highlight = new TextBlock
        {
            FontSize = 10.5,
            Foreground = AccentBrush,
            FontWeight = FontWeight.Bold
        };
        highlight.Bind(TextBlock.TextProperty, new Binding("StockDisplay"));
        texts.Children.Add(highlight);

        var detail = new TextBlock { FontSize = 9.5 };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMuted"));
        texts.Children.Add(detail);

        // The geometry is looked up once at build time; if the resource is missing or is not a
        // Geometry, the cast yields null and no chevron is drawn.
        var chevron = new Avalonia.Controls.Shapes.Path
        {
            Data = this.FindResource("IconChevronRight") as Geometry,
            Width = 10,
            Height = 10,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 2);
        chevron.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, chevron.GetResourceObservable("IconMuted"));
        grid.Children.Add(chevron);

        // The row carries no DataContext yet; its bindings resolve only once one is inherited or
        // assigned.
        return row;
    }
}
