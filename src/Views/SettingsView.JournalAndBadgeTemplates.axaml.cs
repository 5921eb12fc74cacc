/*
 * Builds the Settings view's item templates in code: four static FuncDataTemplates each create a
 * fresh control tree per item. Text is bound by property name to the item's data context, and
 * colours come from theme resources. Resource colours go through BindResource, which subscribes to
 * the resource rather than reading it once. The two badge builders share CreateBadgeBorder for
 * shape and spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Vue Paramètres.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>Ligne de journal : horodatage, catégorie et message.</summary>
    private static readonly FuncDataTemplate<object> JournalRowTemplate =
        new((_, _) => BuildJournalRow());

    /// <summary>Libellé simple.</summary>
    private static readonly FuncDataTemplate<object> SimpleLabelTemplate =
        new((_, _) => BuildSimpleLabel());

    /// <summary>Badge coloré selon la tonalité de l'élément.</summary>
    private static readonly FuncDataTemplate<object> ToneBadgeTemplate =
        new((_, _) => BuildToneBadge());

    /// <summary>Badge neutre sur fond discret.</summary>
    private static readonly FuncDataTemplate<object> NeutralBadgeTemplate =
        new((_, _) => BuildNeutralBadge());

    private static Control BuildJournalRow()
    {
        // Fixed columns of 140 px for the timestamp and 80 px for the category keep every row
        // aligned; the message takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,80,*")
        };

        var timestamp = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(timestamp, 0);
        timestamp.Bind(TextBlock.TextProperty, new Binding("TimestampText"));
        BindResource(timestamp, TextBlock.ForegroundProperty, "TextSecondary");
        grid.Children.Add(timestamp);

        var category = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(category, 1);
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        BindResource(category, TextBlock.ForegroundProperty, "WarningFg");
        grid.Children.Add(category);

        // Long messages are cut with an ellipsis to stay on one line, which is why the full text
        // is bound again as a tooltip further down.
        var message = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(message, 2);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        BindResource(message, TextBlock.ForegroundProperty, "TextPrimary");
        message.Bind(ToolTip.TipProperty, new Binding("Message"));
        grid.Children.Add(message);

        return grid;
    }

    private static Control BuildSimpleLabel()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return label;
    }

    private static Control BuildToneBadge()
    {
        var border = CreateBadgeBorder();
        // No background resource is set on this border, unlike the neutral badge; its look rests
        // on the item's StatusTone bound through ThemeTone.BadgeProperty.
        border.Bind(ThemeTone.BadgeProperty, new Binding("StatusTone"));

        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        text.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        border.Child = text;

        return border;
    }

    private static Control BuildNeutralBadge()
    {
        var border = CreateBadgeBorder();
        BindResource(border, Border.BackgroundProperty, "SurfaceSubtle");

        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        text.Bind(TextBlock.TextProperty, new Binding("Hint"));
        BindResource(text, TextBlock.ForegroundProperty, "TextSecondary");
        border.Child = text;

        return border;
    }

    /// <summary>
    /// Shared pill shape with a 10 px radius and 8×2 px padding. Left alignment makes the badge fit
    /// its text instead of stretching across the cell.
    /// </summary>
    private static Border CreateBadgeBorder() => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 6, 0)
    };

    /// <summary>
    /// The observable pushes a new value whenever the resource under key changes, for example on a
    /// theme switch, so colours stay current. The lookup starts from the control, so a value
    /// appears only once the control sits in a tree that defines the key.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));
}
