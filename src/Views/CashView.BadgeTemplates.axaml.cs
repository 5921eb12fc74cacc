/*
 * Defines static data templates for a cash view, each of which builds new controls whose bindings
 * read properties of the item by path. CreateBadge makes a rounded, tinted label from a tone path
 * and a text path. The reference text and the status badge also hide or show through a shared
 * ShowDetails binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments, so the bindings resolve against whatever data
    /// context the created control inherits.
    /// </summary>
    private static readonly FuncDataTemplate<object> TypeBadgeTemplate =
        new((_, _) => CreateBadge("TypeTone", "TypeLabel", FontWeight.SemiBold));

    private static readonly FuncDataTemplate<object> MethodBadgeTemplate =
        new((_, _) => CreateBadge("MethodTone", "MethodLabel", FontWeight.SemiBold));

    private static readonly FuncDataTemplate<object> ReferenceTemplate =
        new((_, _) => CreateReferenceText());

    private static readonly FuncDataTemplate<object> StatusBadgeTemplate =
        new((_, _) => CreateStatusBadge());

    private static readonly FuncDataTemplate<object> CategoryBadgeTemplate =
        new((_, _) => CreateBadge("CategoryTone", "CategoryLabel", FontWeight.SemiBold));

    private static Border CreateBadge(string tonePath, string textPath, FontWeight weight)
    {
        var border = new Border();
        // The tone value goes to the ThemeTone.BadgeProperty attached property rather than to
        // Background, so the border gets no fixed colour here.
        border.Bind(ThemeTone.BadgeProperty, new Binding(tonePath));
        border.CornerRadius = new CornerRadius(4);
        border.Padding = new Thickness(6, 2, 6, 2);
        border.HorizontalAlignment = HorizontalAlignment.Left;
        border.VerticalAlignment = VerticalAlignment.Center;

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.FontSize = 11;
        text.FontWeight = weight;
        border.Child = text;

        return border;
    }

    private static TextBlock CreateReferenceText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Reference"));
        // Visibility follows the view's ShowDetails flag, not a property of the row item.
        text.Bind(Visual.IsVisibleProperty, CreateShowDetailsBinding());
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(6, 0, 6, 0);
        return text;
    }

    private static Border CreateStatusBadge()
    {
        // The status badge reuses the common badge with Bold weight instead of SemiBold, then adds
        // the ShowDetails visibility binding.
        var border = CreateBadge("StatusTone", "StatusLabel", FontWeight.Bold);
        border.Bind(Visual.IsVisibleProperty, CreateShowDetailsBinding());
        return border;
    }

    private static Binding CreateShowDetailsBinding()
    {
        // FindAncestor stops at the nearest UserControl, so a template hosted inside a nested
        // UserControl would read that control's DataContext instead.
        return new Binding("DataContext.ShowDetails")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }
}
