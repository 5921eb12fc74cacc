/*
 * Builds in code the controls for the settings view's user list. BuildUserRow lays out a
 * three-column row whose texts are bound by path to the row's data context, and BuildTextItem
 * gives one bound text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SettingsView
{
    /// <summary>
    /// Ligne de la liste des utilisateurs : nom, détail et badge de rôle.
    /// </summary>
    private static Control BuildUserRow(string namePath, string detailPath, string rolePath)
    {
        // "2*,*,Auto" sizes the badge to its content first and splits the rest two to one, e.g.
        // 300 px left gives the name 200 and the detail 100.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var nameText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding(namePath));
        // The brush follows the "TextPrimary" resource key, so it updates when that resource
        // changes.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        grid.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detailText, 1);
        detailText.Bind(TextBlock.TextProperty, new Binding(detailPath));
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("TextSecondary"));
        grid.Children.Add(detailText);

        var roleBadge = new Border();
        Grid.SetColumn(roleBadge, 2);
        // The badge gets no inline styling; its look comes only from styles matching the
        // "role-badge" class.
        roleBadge.Classes.Add("role-badge");
        var roleText = new TextBlock();
        roleText.Bind(TextBlock.TextProperty, new Binding(rolePath));
        roleBadge.Child = roleText;
        grid.Children.Add(roleBadge);

        return grid;
    }

    /// <summary>
    /// Élément texte simple lié à une propriété.
    /// </summary>
    private static Control BuildTextItem(string textPath)
    {
        var text = new TextBlock();
        // The path is resolved against the data context the item receives.
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        return text;
    }
}
