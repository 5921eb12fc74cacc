/*
 * Builds the Sales page's user control and the cell templates that render sales rows in code. Each
 * of the three static templates calls a builder that creates a new control tree per cell. Text is
 * bound by property name to whatever object becomes the cell's data context, and colors are bound
 * to named theme resources through BindResource. GetVisibleMainWindow supplies an owner window for
 * dialogs opened from this page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SalesView : UserControl
    {
        public SalesView() => InitializeComponent();

        /// <summary>Fenêtre principale visible : propriétaire des dialogues ouverts depuis la page Ventes.</summary>
        public static Window GetVisibleMainWindow()
        {
            var lifetime = Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            // The first visible MainWindow is preferred; otherwise the lifetime's MainWindow is
            // returned. Without a classic desktop lifetime both sides are null, so the result is
            // null despite the ! operator.
            return lifetime?.Windows.FirstOrDefault(w => w is MainWindow && w.IsVisible) ?? lifetime?.MainWindow!;
        }

        /// <summary>
        /// The factory ignores the item and namescope it receives; the returned control gets the
        /// row through its inherited DataContext, so one template instance serves every row.
        /// </summary>
        private static readonly IDataTemplate TwoLineCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildTwoLineCell());

        private static readonly IDataTemplate AmountCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildAmountCell());

        private static readonly IDataTemplate StatusCellTemplate =
            new FuncDataTemplate<object>((_, _) => BuildStatusCell());

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // GetResourceObservable pushes the resource's current value and any later change, so
            // the brush updates when the resource is redefined or the control moves into a
            // different resource scope, unlike a one-time lookup.
            control.Bind(property, control.GetResourceObservable(key));
        }

        private static Control BuildTwoLineCell()
        {
            var panel = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var primary = new TextBlock { FontSize = 12 };
            // Binding paths are plain strings resolved at runtime, so renaming a row property
            // without updating these names compiles fine but leaves the text empty.
            primary.Bind(TextBlock.TextProperty, new Binding("PrimaryText"));
            BindResource(primary, TextBlock.ForegroundProperty, "TextPrimary");
            panel.Children.Add(primary);

            var secondary = new TextBlock { FontSize = 10.5 };
            secondary.Bind(TextBlock.TextProperty, new Binding("SecondaryText"));
            BindResource(secondary, TextBlock.ForegroundProperty, "TextSecondary");
            panel.Children.Add(secondary);

            return panel;
        }

        private static Control BuildAmountCell()
        {
            var text = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 12, 0)
            };
            // Right alignment with a wider right margin (12 rather than 8) keeps the amounts' last
            // digits lined up against the column's right edge.
            text.Bind(TextBlock.TextProperty, new Binding("AmountText"));
            BindResource(text, TextBlock.ForegroundProperty, "TextPrimary");
            return text;
        }

        private static Control BuildStatusCell()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Unlike the tag badge, no background or text brush is bound here; the row's
            // StatusTone value is passed to ThemeTone.BadgeProperty instead.
            statusBadge.Bind(ThemeTone.BadgeProperty, new Binding("StatusTone"));

            var statusText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusBadge.Child = statusText;
            panel.Children.Add(statusBadge);

            var tagBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(tagBadge, Border.BackgroundProperty, "AccentPurpleBg");
            // When HasTag is false the whole tag badge is hidden, and an invisible child takes no
            // space in the StackPanel, so the status badge stands alone with no trailing gap.
            tagBadge.Bind(Visual.IsVisibleProperty, new Binding("HasTag"));

            var tagText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            tagText.Bind(TextBlock.TextProperty, new Binding("TagText"));
            BindResource(tagText, TextBlock.ForegroundProperty, "AccentPurpleFg");
            tagBadge.Child = tagText;
            panel.Children.Add(tagBadge);

            return panel;
        }
    }
}
