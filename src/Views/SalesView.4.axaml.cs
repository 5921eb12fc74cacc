/*
 * Builds the cells of the sales grid in code and ties four KPI borders to the tone of their
 * ancestors. Each of the three templates calls a builder that creates new controls every time it
 * is used. Those controls bind by name to the row object, which must expose PrimaryLabel,
 * SecondaryLabel, AmountDisplay, StatusBadge, StatusLabel, PaymentBadge, PaymentLabel and
 * HasPaymentBadge. Text colours come from the TextPrimary and TextSecondary resources rather than
 * fixed brushes. Each data context change passes the named borders to ThemeTone.ApplyFromAncestor
 * again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesView : UserControl
{
    // Chaînage du trigger "crise → accent amber" :
    // au chargement, on lit le ThemeTone de notre Grid racine (déposé
    // par Marché Public ou Dialyse) pour l'ajouter au chaînage des
    // KPI. Sans Tone, comportement standard (vert pour le CA).
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The names must match those given in the markup, and the lookup runs again on every data
        // context change, not only once.
        var statsKpi = this.FindControl<Border>("StatsKpiBorder");
        var trendKpi = this.FindControl<Border>("TrendKpiBorder");
        var target   = this.FindControl<Border>("SalesTargetBorder");
        var treso    = this.FindControl<Border>("TresoCard");
        foreach (var k in new[] { statsKpi, trendKpi, target, treso })
            ThemeTone.ApplyFromAncestor(k);
    }

    // Cellule libellé + sous-libellé.
    internal static readonly IDataTemplate LabelCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLabelCell());

    // Cellule montant, alignée à droite.
    internal static readonly IDataTemplate AmountCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildAmountCell());

    // Cellule des badges de statut.
    internal static readonly IDataTemplate BadgesCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBadgesCell());

    /// <summary>
    /// The bindings have no source, so they resolve against the row item that the template receives
    /// as its data context.
    /// </summary>
    private static Control BuildLabelCell()
    {
        var panel = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var primary = new TextBlock { FontSize = 12 };
        primary.Bind(TextBlock.TextProperty, new Binding("PrimaryLabel"));
        // Binding to the resource observable rather than reading the resource once lets the colour
        // follow the resource when it is replaced.
        primary.Bind(TextBlock.ForegroundProperty, primary.GetResourceObservable("TextPrimary"));
        panel.Children.Add(primary);

        var secondary = new TextBlock { FontSize = 10.5 };
        secondary.Bind(TextBlock.TextProperty, new Binding("SecondaryLabel"));
        secondary.Bind(TextBlock.ForegroundProperty, secondary.GetResourceObservable("TextSecondary"));
        panel.Children.Add(secondary);

        return panel;
    }

    private static Control BuildAmountCell()
    {
        // The right margin (12) is wider than the left (8), which keeps right-aligned amounts off
        // the column edge.
        var amount = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 12, 0)
        };
        amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        amount.Bind(TextBlock.ForegroundProperty, amount.GetResourceObservable("TextPrimary"));
        return amount;
    }

    private static Control BuildBadgesCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The status badge is always added, while the payment badge's visibility follows the row's
        // HasPaymentBadge value.
        panel.Children.Add(BuildBadge("StatusBadge", "StatusLabel"));

        var payment = BuildBadge("PaymentBadge", "PaymentLabel");
        payment.Bind(Visual.IsVisibleProperty, new Binding("HasPaymentBadge"));
        panel.Children.Add(payment);

        return panel;
    }

    /// <summary>
    /// For example, BuildBadge("PaymentBadge", "PaymentLabel") binds the border's
    /// ThemeTone.BadgeProperty to PaymentBadge and its text to PaymentLabel.
    /// </summary>
    private static Border BuildBadge(string badgePath, string textPath)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Bind(ThemeTone.BadgeProperty, new Binding(badgePath));

        var text = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        badge.Child = text;

        return badge;
    }
}
