/*
 * Builds the report cards of the reports view in code and handles expanding and collapsing group
 * rows. ToggleGroup flips the expanded flag on one of the view model's rows, first collapsing the
 * other group headers when the view model asks for that, and then calls the view model's layout
 * hook. CreateReportCardTemplate gives a data template that calls BuildReportCard for each card. A
 * card binds its text, icon and favourite state to its own report item, and reaches the view's
 * ReportsViewModel through an ancestor binding for its two commands. Theme brushes come from
 * resource observables rather than fixed values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Toggles a single expander: expanding one with <see cref="ReportsViewModel.HideOtherExpanders"/>
    /// collapses all the others (archive behaviour). Acts directly on the row VMs, which the
    /// ItemsControl re-binds in place — no reload, so expanded state survives scrolling.
    /// </summary>
    private void ToggleGroup(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as ReportsViewModel;
        // The handler does nothing unless the view has a ReportsViewModel and the clicked button's
        // DataContext is a GroupRowVM.
        if (vm == null) return;
        if ((sender as Button)?.DataContext is not GroupRowVM row) return;

        // The others are collapsed only when a header is being opened, since IsExpanded still
        // holds its value from before the click. Closing a header, or toggling a row that is not a
        // header, leaves the other rows alone. Example: A is open and B is closed; clicking B sets
        // A to false, then B becomes true.
        if (vm.HideOtherExpanders && row.IsGroupHeader && !row.IsExpanded)
            foreach (var other in vm.Items)
                if (!ReferenceEquals(other, row) && other.IsGroupHeader)
                    other.IsExpanded = false;

        // This flip runs after the loop, which skipped the clicked row, so the new value is the
        // opposite of the state the user saw.
        row.IsExpanded = !row.IsExpanded;
        // This runs after every toggle, including when no other row was collapsed.
        vm.RaiseExpansionLayout();
    }

    /// <summary>Template for a single report card.</summary>
    private IDataTemplate CreateReportCardTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildReportCard());

    /// <summary>Binds to a property of the view's <see cref="ReportsViewModel"/>.</summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    /// <summary>
    /// Column 0 holds the main button that opens the report, and column 1 holds the favourite
    /// toggle and the chevron.
    /// </summary>
    private Control BuildReportCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 8, 8)
        };
        // Resource observables keep the brush matched to the current resource lookup, so it
        // updates when the resource changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceCard"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderSubtle"));

        // The open button takes all the remaining width, and the side panel takes only what it
        // needs.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = layout;

        // Main area: opens the report
        var openButton = new Button { Padding = new Thickness(10, 10, 2, 10) };
        openButton.Classes.Add("flat");
        Grid.SetColumn(openButton, 0);
        openButton.Bind(ToolTip.TipProperty, new Binding("Description"));
        openButton.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        // The card's own DataContext is the report item, so the command is found on the enclosing
        // UserControl's DataContext. The empty-path binding on the next line passes the report
        // item as the parameter.
        openButton.Bind(Button.CommandProperty, ViewModelBinding("OpenReportCommand"));
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        layout.Children.Add(openButton);

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        openButton.Content = content;

        var iconHolder = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(iconHolder, 0);
        iconHolder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
        content.Children.Add(iconHolder);

        var icon = new ShapePath
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // IconKeyConverter turns the item's IconKey into the geometry that the Path draws.
        icon.Bind(ShapePath.DataProperty, new Binding("IconKey") { Converter = IconKeyConverter.Instance });
        icon.Bind(ShapePath.FillProperty, new Binding("IconForeground"));
        iconHolder.Child = icon;

        var texts = new StackPanel { Spacing = 3 };
        Grid.SetColumn(texts, 1);
        content.Children.Add(texts);

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        texts.Children.Add(title);

        // The fixed height of 28 with MaxLines of 2 keeps every card the same height, whether the
        // description fills one line or two. Any text past the second line is cut off with an
        // ellipsis.
        var description = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Height = 28
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
        texts.Children.Add(description);

        // Side area: favourite toggle and chevron
        var side = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Spacing = 2
        };
        Grid.SetColumn(side, 1);
        layout.Children.Add(side);

        var favoriteButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 15,
            Padding = new Thickness(4, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        favoriteButton.Bind(ContentControl.ContentProperty, new Binding("FavoriteGlyph"));
        favoriteButton.Bind(Button.ForegroundProperty, new Binding("FavoriteBrush"));
        favoriteButton.Bind(ToolTip.TipProperty, new Binding("FavoriteTooltip"));
        // The favourite button shows only a glyph, so its tooltip text also serves as its
        // automation name.
        favoriteButton.Bind(AutomationProperties.NameProperty, new Binding("FavoriteTooltip"));
        // This uses the same ancestor lookup as the open command, and the item itself is the
        // command parameter.
        favoriteButton.Bind(Button.CommandProperty, ViewModelBinding("ToggleFavoriteCommand"));
        favoriteButton.Bind(Button.CommandParameterProperty, new Binding());
        side.Children.Add(favoriteButton);

        // The chevron geometry is read once when the card is built, not bound. The "as" cast
        // leaves Data null if the resource is not a Geometry.
        var chevron = new ShapePath
        {
            Data = this.FindResource("IconChevronRight") as Geometry,
            Width = 7,
            Height = 11,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        chevron.Bind(ShapePath.FillProperty, chevron.GetResourceObservable("IconMuted"));
        side.Children.Add(chevron);

        // The border is the root that the data template returns for each report item.
        return card;
    }
}
