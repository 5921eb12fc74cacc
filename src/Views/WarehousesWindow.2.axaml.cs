/*
 * Builds in code the visual tree for one transfer line of the warehouses window, with nested
 * templates for its lots and serial numbers. Plain bindings resolve against the line object the
 * row is templated for. Translated text comes through Tr, and theme brushes through BindResource.
 * Actions that change the line list, such as removing a line or adding a serial, go to commands on
 * the DataContext of the element named Root, with the line itself passed as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views;

public partial class WarehousesWindow : Window
{
    public WarehousesWindow()
    {
        // Loads the window's XAML; the builder methods below are static and hold no state of their
        // own.
        InitializeComponent();
    }

    /// <summary>
    /// Returns the binding that TrExtension.ProvideValue yields for the key, so labels made in code
    /// use the same translation path as markup.
    /// </summary>
    private static BindingBase Tr(IServiceProvider services, string key)
        => new TrExtension(key).ProvideValue(services);

    /// <summary>
    /// Binds to the resource observable rather than reading the resource once, so the property
    /// follows later changes to the resource, such as a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// The tone becomes a style class next to "badge". Visibility is bound to the given path on the
    /// current DataContext, so the badge appears only when that flag is true on the line.
    /// </summary>
    private static Border BuildBadge(IServiceProvider services, string tone, string visibilityPath, string textKey)
    {
        var badge = new Border();
        badge.Classes.Add("badge");
        badge.Classes.Add(tone);
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, Tr(services, textKey));
        badge.Child = text;
        return badge;
    }

    // Row of a transfer line: product, available stock, quantity and lot / serial selection.
    private static Control BuildLineRow(IServiceProvider services)
    {
        var row = new Border();
        row.Classes.Add("line-row");
        // Toggles the "issue" style class on the whole row while HasIssue is true; the same flag
        // shows the warning strip at the bottom.
        row.BindClass("issue", new Binding("HasIssue"), null);

        var content = new StackPanel { Spacing = 8 };
        row.Child = content;

        // The name and tags take the remaining width; fixed widths of 110, 130 and 44 hold the
        // available stock, the quantity and the remove button.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,130,44") };
        content.Children.Add(header);

        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 0);
        header.Children.Add(info);

        var productName = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        productName.Bind(TextBlock.TextProperty, new Binding("ProductName"));
        BindResource(productName, TextBlock.ForegroundProperty, "TextPrimary");
        info.Children.Add(productName);

        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        info.Children.Add(tags);

        var reference = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        reference.Bind(TextBlock.TextProperty, new Binding("Reference"));
        reference.Bind(Visual.IsVisibleProperty, new Binding("HasReference"));
        BindResource(reference, TextBlock.ForegroundProperty, "TextMuted");
        tags.Children.Add(reference);

        // Lot and serial badges are independent, so a line tracked both ways shows both.
        tags.Children.Add(BuildBadge(services, "tone-info", "IsLotTracked", "Warehouses.Badge_Lot"));
        tags.Children.Add(BuildBadge(services, "tone-purple", "IsSerialTracked", "Warehouses.Badge_Serie"));

        var available = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(available, 1);
        available.Bind(TextBlock.TextProperty, new Binding("AvailableText"));
        BindResource(available, TextBlock.ForegroundProperty, "TextSecondary");
        // The "danger" class restyles the available-stock text while IsShortage is true.
        available.BindClass("danger", new Binding("IsShortage"), null);
        header.Children.Add(available);

        var quantity = new NumericUpDown();
        Grid.SetColumn(quantity, 2);
        // TwoWay writes edits straight back to the line's Quantity.
        quantity.Bind(NumericUpDown.ValueProperty, new Binding("Quantity") { Mode = BindingMode.TwoWay });
        quantity.Bind(Visual.IsVisibleProperty, new Binding("IsQuantityEditable"));
        // A minimum of 0 stops negative quantities in the spinner. The format shows up to three
        // decimals without trailing zeros, so 2.5 shows as "2.5" and 3 as "3".
        quantity.Minimum = 0m;
        quantity.Increment = 1m;
        quantity.FormatString = "0.###";
        quantity.Height = 32;
        quantity.FontSize = 13;
        quantity.HorizontalContentAlignment = HorizontalAlignment.Right;
        header.Children.Add(quantity);

        var fixedQuantity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Shares column 2 with the spinner. The "!" negates the bound flag, so exactly one of the
        // editable spinner or this read-only quantity is visible at a time.
        Grid.SetColumn(fixedQuantity, 2);
        fixedQuantity.Bind(Visual.IsVisibleProperty, new Binding("!IsQuantityEditable"));
        header.Children.Add(fixedQuantity);

        var fixedValue = new TextBlock { FontSize = 16, FontWeight = FontWeight.Bold };
        fixedValue.Bind(TextBlock.TextProperty, new Binding("QuantityDisplay"));
        BindResource(fixedValue, TextBlock.ForegroundProperty, "TextPrimary");
        fixedQuantity.Children.Add(fixedValue);

        var unitsLabel = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2)
        };
        unitsLabel.Bind(TextBlock.TextProperty, Tr(services, "Warehouses.Text_Unites"));
        BindResource(unitsLabel, TextBlock.ForegroundProperty, "TextMuted");
        fixedQuantity.Children.Add(unitsLabel);

        var removeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(removeButton, 3);
        removeButton.Classes.Add("icon-btn");
        removeButton.Bind(ToolTip.TipProperty, Tr(services, "Warehouses.Tip_Retirer"));
        removeButton.Bind(AutomationProperties.NameProperty, Tr(services, "Warehouses.Tip_Retirer"));
        // The row's DataContext is the line, so the command is looked up on Root's DataContext
        // instead; the empty binding passes the line itself as the parameter.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand") { ElementName = "Root" });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Content = new Path
        {
            Data = Geometry.Parse("M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z"),
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform
        };
        header.Children.Add(removeButton);

        var lotsPanel = new Border();
        lotsPanel.Classes.Add("sub-panel");
        // Shown only for lot-tracked lines; the lot list and its empty-state message both live in
        // this panel.
        lotsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLotTracked"));
        content.Children.Add(lotsPanel);

        var lotsContent = new StackPanel { Spacing = 6 };
        lotsPanel.Child = lotsContent;

        var lots = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TransferLotDraft>((_, _) => BuildLotRow(services))
        };
        lots.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lots"));
        lotsContent.Children.Add(lots);

        var noLots = new TextBlock { FontSize = 11.5 };
        noLots.Bind(TextBlock.TextProperty, Tr(services, "Warehouses.Text_Aucun_lot"));
        // A red message replaces the empty list when HasNoLots is true.
        noLots.Bind(Visual.IsVisibleProperty, new Binding("HasNoLots"));
        BindResource(noLots, TextBlock.ForegroundProperty, "DangerFg");
        lotsContent.Children.Add(noLots);

        var serialsPanel = new Border();
        serialsPanel.Classes.Add("sub-panel");
        serialsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSerialTracked"));
        content.Children.Add(serialsPanel);

        var serialsContent = new StackPanel { Spacing = 8 };
        serialsPanel.Child = serialsContent;

        var serials = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildSerialsItemsPanel(services)),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildSerialChip(services))
        };
        serials.Bind(ItemsControl.ItemsSourceProperty, new Binding("SerialNumbers"));
        serialsContent.Children.Add(serials);

        var serialPicker = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        serialsContent.Children.Add(serialPicker);

        var serialChoice = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 12 };
        serialChoice.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSerials"));
        // TwoWay lets the line's SelectedSerial hold the picked number until the add command
        // consumes it.
        serialChoice.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedSerial") { Mode = BindingMode.TwoWay });
        serialChoice.Bind(ComboBox.PlaceholderTextProperty, Tr(services, "Warehouses.Placeholder_Numero_serie"));
        serialPicker.Children.Add(serialChoice);

        var addSerialButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(addSerialButton, 1);
        addSerialButton.Classes.Add("soft");
        addSerialButton.Bind(ContentControl.ContentProperty, Tr(services, "Warehouses.Content_Ajouter_serie"));
        // Like the remove button, this reaches the window-level command through Root and passes
        // the line as the parameter. The command can therefore read that line's SelectedSerial.
        addSerialButton.Bind(Button.CommandProperty, new Binding("DataContext.AddSerialCommand") { ElementName = "Root" });
        addSerialButton.Bind(Button.CommandParameterProperty, new Binding());
        serialPicker.Children.Add(addSerialButton);

        var issue = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The footer stays hidden unless HasIssue is true; IssueText supplies the message.
        issue.Bind(Visual.IsVisibleProperty, new Binding("HasIssue"));
        content.Children.Add(issue);

        var issueIcon = new Path
        {
            Data = Geometry.Parse("M11,15H13V17H11V15M11,7H13V13H11V7M12,2C6.47,2 2,6.5 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20Z"),
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon and the message text both use the DangerFg brush, so they follow the theme
        // together.
        BindResource(issueIcon, Shape.FillProperty, "DangerFg");
        issue.Children.Add(issueIcon);

        var issueText = new TextBlock { FontSize = 11.5 };
        issueText.Bind(TextBlock.TextProperty, new Binding("IssueText"));
        BindResource(issueText, TextBlock.ForegroundProperty, "DangerFg");
        issue.Children.Add(issueText);

        return row;
    }
}
